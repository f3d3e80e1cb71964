/*
 * Wraps a list of fixture lookup results and converts it to and from an XML string with
 * XmlSerializer, so the results can be stored as text and read back.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Globalization;

namespace NUnit.Extensions
{
	/// <summary>
	/// Encapsulates a Collection of GetTestFixtureResults and supports serialising
	/// and deserialising to/from an Xml string.
	/// </summary>
	public class GetTestFixtureResultsCollection : Collection<GetTestFixtureResults>
	{
		public static GetTestFixtureResultsCollection FromXml(string xml)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(GetTestFixtureResultsCollection));

			TextReader reader = new StringReader(xml);

			XmlReaderSettings settings = new XmlReaderSettings();
			// DTDs are refused and no external resolver is used, so input containing a DOCTYPE
			// makes reading fail instead of expanding entities.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			XmlReader xmlReader = XmlReader.Create(reader, settings);

			return (GetTestFixtureResultsCollection)serializer.Deserialize(xmlReader);
		}

		public string ToXml()
		{
			XmlSerializer serializer = new XmlSerializer(GetType());

			TextWriter writer = new StringWriter(CultureInfo.InvariantCulture);
			serializer.Serialize(writer, this);

			return Convert.ToString(writer, CultureInfo.InvariantCulture);
		}

	}
}
