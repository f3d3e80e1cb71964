/*
 * Holds the outcome of looking up a test fixture for one type: the two Type references, their
 * names and two match grades. The names are copied at construction. XmlSerializer writes only
 * public read-write properties, so after deserialisation the names and grades survive while the
 * get-only Type properties are null. ToString renders either a one-line tab-separated summary or
 * an aligned multi-line block.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace NUnit.Extensions
{
	/// <summary>
	/// Stores the result of a Type being tested for a test fixture.
	/// 
	/// See also:
	/// Serializing Collection of Generic Class - CodeProject
	/// http://www.codeproject.com/KB/cs/SerializeCollection.aspx
	///
	/// XML Serialization:
	/// http://msdn.microsoft.com/en-us/library/58a18dwa(v=VS.100).aspx
	/// </summary>
	public class GetTestFixtureResults
	{
		Type _typeBeingTested;
		Type _testFixture;
		string _typeBeingTestedName;
		string _testFixtureName;
		TypeParameterMatch _parameterMatch;
		TypeNameMatch _nameMatch;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor; objects built by it start with null
		/// types and names.
		/// </summary>
		public GetTestFixtureResults() { }

		/// <summary>
		/// Creates a new GetTestFixtureResults object (analogue of Tuple)
		/// </summary>
		public GetTestFixtureResults(Type typeBeingTested, Type testFixture, TypeParameterMatch parameterMatch, TypeNameMatch nameMatch)
		{
			_typeBeingTested = typeBeingTested;
			_testFixture = testFixture;

			// A missing fixture or type is recorded as the text [null] rather than as a null name.
			if (testFixture == null)
				_testFixtureName = "[null]";
			else
				_testFixtureName = _testFixture.Name;

			if (_typeBeingTested == null)
				_typeBeingTestedName = "[null]";
			else
				// Because _typeBeingTestedName is [XmlAttribute], it will be serialised out to Xml
				_typeBeingTestedName = typeBeingTested.Name;

			_parameterMatch = parameterMatch;
			_nameMatch = nameMatch;
		}

		public Type TypeBeingTested
		{
			get { return _typeBeingTested; }
		}

		public Type TestFixture
		{
			get { return _testFixture; }
		}

		[XmlAttribute]
		public string TypeBeingTestedName
		{
			get { return _typeBeingTestedName; }
			set { _typeBeingTestedName = value; }
		}

		public string TestFixtureName
		{
			get { return _testFixtureName; }
			set { _testFixtureName = value; }
		}

		public TypeParameterMatch ParameterMatch
		{
			get { return _parameterMatch; }
			set { _parameterMatch = value; }
		}

		public TypeNameMatch NameMatch
		{
			get { return _nameMatch; }
			set { _nameMatch = value; }
		}

		public override string ToString()
		{
			return ToString(false);
		}

		public string ToString(bool verbose)
		{
			StringBuilder sb = new StringBuilder();

			string name = "Type being tested";

			string value;
			if (_typeBeingTested == null)
				value = "[null]";
			else if (verbose)
				value = _typeBeingTested.FullName;
			else
				value = _typeBeingTested.Name;

			Append(sb, name, value, verbose);
			
			name = "Test Fixture";
			if (_testFixture == null)
				value = "[null]";
			else if (verbose)
				value = _testFixture.FullName;
			else
				value = _testFixture.Name;

			Append(sb, name, value, verbose);

			name = "Parameter match";
			value = _parameterMatch.ToString();
			Append(sb, name, value, verbose);

			name = "Name match";
			value = _nameMatch.ToString();
			Append(sb, name, value, verbose);

			if (!verbose)
				sb = sb.Remove(sb.Length - 1, 1); // To avoid having a tab at the end of the line

			return sb.ToString();
		}

		static void Append(StringBuilder sb, string name, string value, bool verbose)
		{
			if (verbose)
			{
				sb.Append("\t");
				sb.Append(name);
				sb.Append(":");
				// Pads each label to 18 columns: "Type being tested" (17 characters) gets one
				// space and "Test Fixture" (12) gets six. A label longer than 18 would give a
				// negative count and make this call throw.
				sb.Append(' ', 18 - name.Length);
				sb.Append(value);
				sb.Append(Environment.NewLine);
			}
			else
			{
				sb.Append(name + ": " + value + "\t");
			}
		}
	}
}
