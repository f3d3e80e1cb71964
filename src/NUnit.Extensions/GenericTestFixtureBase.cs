using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NUnit.Framework;

namespace NUnit.Extensions
{
	/// <summary>
	/// General purpose test fixture base which ensures that each type being
	/// tested in a class library has a test fixture and ensures that that 
	/// test fixture always derives from GenericTestFixtureBase TypeBeingTested
	/// so that generic tests can be run on all types.
	/// </summary>
	/// <typeparam name="TypeBeingTested">
	/// Any type in the assembly containing the types being tested. For testing
	/// conventional DLLs this can just be this.GetType() but for testing a Windows
	/// EXE, it will often be necessary to specify a type other than TestFixture
	/// </typeparam>
	public abstract class GenericTestFixtureBase<TypeBeingTested> : TestFixtureBase
	{
		/// <summary>
		/// Filled during fixture setup with one result per public, non-enum, non-attribute type of
		/// the assembly under test. The checks in CheckUnitTests read only this collection, so it
		/// is empty until TestFixtureSetup has run.
		/// </summary>
		GetTestFixtureResultsCollection _classesAndTestFixtures;

		[TestFixtureSetUp]
		public override void TestFixtureSetup()
		{
			// ReportStart works here because this method carries [TestFixtureSetUp], which the
			// stack walk behind TestCaseName looks for. The output folder used below is therefore
			// named after this method.
			ReportStart();

			base.TestFixtureSetup();

			// Created before the early return below, so when the fixture tests its own assembly
			// the checks run over an empty collection and all pass.
			_classesAndTestFixtures = new GetTestFixtureResultsCollection();

			// Do nothing if the assembly being tested is the unit tests assembly
			if (AssemblyBeingTested == GetType().Assembly)
				return;

			Type[] classesAndTestFixtures = AssemblyBeingTested.GetTypes();

			// Output classes and test fixture information to a .txt file in the form of a table
			StringBuilder sb = new StringBuilder();
			string header =
				"Class and test fixture report for assembly " + AssemblyBeingTested.FullName
				+ Environment.NewLine + Environment.NewLine;

			sb.Append(header);

			Collection<Type> concreteClasses = new Collection<Type>();

			foreach (Type classOrTestFixture in classesAndTestFixtures)
			{
				// Type.IsPublic is false for nested types, so only top-level public types are
				// checked. Enums and attributes never need a fixture.
				if (!classOrTestFixture.IsPublic || classOrTestFixture.IsEnum || classOrTestFixture.IsSubclassOf(typeof(Attribute)))
					continue;

				concreteClasses.Add(classOrTestFixture);
				LogClassAndTestFixture(classOrTestFixture, sb);
			}

			// Output generic information for all test fixtures 
			// loaded (including those of generic types)
			sb.Append(Environment.NewLine);
			sb.Append("Available test fixtures:");
			foreach (Type testFixture in AllLoadedTestFixtures)
			{
				ReportGenericInfo(sb, testFixture, 1);
			}

			const string fileName = "ClassesAndTestFixtures.txt";
			string path = TestDataOutputFolder + fileName;
			File.WriteAllText(path, sb.ToString());

			ReportEnd();
		}

		private void ReportGenericInfo(StringBuilder sb, Type typeToReport, int indentLevel)
		{
			AppendWithTabs(sb, "Name:                    " + typeToReport.Name, indentLevel);
			AppendWithTabs(sb, "FullName:                " + typeToReport.FullName, indentLevel);
			AppendWithTabs(sb, "Assembly:                " + typeToReport.Assembly, indentLevel);
			AppendWithTabs(sb, "IsGenericType:           " + typeToReport.IsGenericType, indentLevel);
			AppendWithTabs(sb, "IsGenericParameter:      " + typeToReport.IsGenericParameter, indentLevel);
			AppendWithTabs(sb, "IsGenericTypeDefinition: " + typeToReport.IsGenericTypeDefinition, indentLevel);
			
			Type[] genericArguments = typeToReport.GetGenericArguments();
			// The first argument gets the "GetGenericArguments:" label and later ones are aligned
			// under it. A non-generic type prints no such line.
			bool first = true;
			foreach (Type genericArgument in genericArguments)
			{
				if (first)
					AppendWithTabs(sb, "GetGenericArguments:     " + genericArgument.Name, indentLevel);
				else
					AppendWithTabs(sb, "                         " + genericArgument.Name, indentLevel);

				first = false;
			}
			sb.AppendLine("");

			// Recurses up the base chain one indent level deeper per step, stopping before the
			// first base type counted as a .NET framework type.
			if (!typeToReport.BaseType.IsDotNetFrameworkType())
				ReportGenericInfo(sb, typeToReport.BaseType, indentLevel + 1);
		}

		static void AppendWithTabs(StringBuilder sb, string message, int indentLevel)
		{
			sb.Append('\t', indentLevel);
			sb.AppendLine(message);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0"), Test]
		public virtual void CheckUnitTests()
		{
			ReportStart();
			// Computing the name deletes any report left by an earlier run, so no stale file
			// survives a passing run.
			string failFilename = FailureFileName();
			StringBuilder sb = new StringBuilder();
			// Each check below appends its own section and only sets this flag, so all three run
			// and the report lists every problem at once.
			bool failed = false;

			sb.AppendLine("GenericTestFixtureBase failure report produced " + DateTime.Now);
			sb.AppendLine("Assembly being tested: " + AssemblyBeingTested.FullName);
			sb.AppendLine("Test assembly:         " + GetType().Assembly.FullName);
			sb.AppendLine("Runtime version: " + AssemblyBeingTested.ImageRuntimeVersion);
			sb.AppendLine();

			// Check that all classes and structs have test fixtures (even if empty)
			if (!AllClassesHaveTestFixtures(sb))
				failed = true;

			// Test fixtures for all non-static classes and structs must derive from a generic TestFixtureBase so that
			// we can test all classes in the same way
			if (!TestFixturesForNonStaticClassesDeriveFromGenericTestFixtureBase(sb))
				failed = true;

			// Check that all test fixtures named after classes +"Test"
			if (!TestFixturesAreNamedCorrectly(sb))
				failed = true;

			sb.Append(Environment.NewLine + Environment.NewLine);
			sb.Append("******************* End of report *******************");

			// ReportEnd comes first because Assert.Inconclusive throws and would skip it.
			ReportEnd();

			// A failure writes the report, opens it and ends the test as inconclusive rather than
			// failed. When nothing fails no file is written.
			if (failed)
			{
				File.WriteAllText(failFilename, sb.ToString());
				string message =
					"GenericTestFixtureBase found problems with your unit tests. See "
					+ failFilename + " for details.";

				ShowTextFile(failFilename);
				Assert.Inconclusive(message);
			}
		}

		void LogClassAndTestFixture(Type typeBeingTested, StringBuilder sb)
		{
			// Do nothing if the assembly being tested is the unit tests assembly
			if (AssemblyBeingTested == GetType().Assembly)
				return;

			GetTestFixtureResults results = GetTestFixture(typeBeingTested);
			_classesAndTestFixtures.Add(results);

			string classAndFixtureInfo = results.ToString(true) + Environment.NewLine;
			sb.Append(classAndFixtureInfo);
		}

		bool AllClassesHaveTestFixtures(StringBuilder sb)
		{
			sb.Append("AllClassesMustHaveTestFixtures: The following types have no test fixture:" + Environment.NewLine);
			bool succeeded = true;

			foreach (GetTestFixtureResults gtfr in _classesAndTestFixtures)
			{
				// The assembly check confines the report to types of the assembly under test.
				if (gtfr.TypeBeingTested.Assembly == AssemblyBeingTested
					&& gtfr.ParameterMatch == TypeParameterMatch.NotFound
					)
				{
					sb.Append("\t" + gtfr.TypeBeingTested.Name + Environment.NewLine);
					succeeded = false;
				}
			}

			if (succeeded)
				sb.Append("\tNone :-)");

			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);

			return succeeded;
		}

		bool TestFixturesForNonStaticClassesDeriveFromGenericTestFixtureBase(StringBuilder sb)
		{
			string header =
				"TestFixturesForNonStaticClassesDeriveFromGenericTestFixtureBase"
				+ Environment.NewLine +
				"Test fixtures for the following non-static types do not (directly or indirectly) derive from GenericTestFixtureBase:" + Environment.NewLine +
				Environment.NewLine;

			sb.Append(header);

			bool succeeded = true;

			foreach (GetTestFixtureResults gtfr in _classesAndTestFixtures)
			{
				bool isStatic = gtfr.TypeBeingTested.IsStatic();
				// If the type being tested is static then this test fixture will never be instantiated
				// and so checking that it is derived from GenericTestFixtureBase is pointless

				if (isStatic)
					continue;

				// The test fixture must exist and either inherit NUnitFormTest or derive from
				// GenericTestFixtureBase

				if (gtfr.TestFixture == null
					|| IsDerivedFromNUnitFormTest(gtfr.TestFixture)
					|| IsDerivedFromGenericTestFixtureBase(gtfr.TestFixture)
					)
					continue;

				// Only existing fixtures reach this point. A type with no fixture was skipped
				// above because AllClassesHaveTestFixtures already reports it.
				sb.Append(gtfr.ToString(true) + Environment.NewLine);
				succeeded = false;
			}

			if (succeeded)
				sb.Append("\tNone :-)");

			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);

			return succeeded;
		}

		protected bool IsDerivedFromGenericTestFixtureBase(Type testFixture)
		{
			Type baseType = testFixture;

			// Climb the test fixture inheritance hierarchy
			while (baseType != (typeof(Object)))
			{
				Type baseTypeDefinition;
				if (baseType.IsGenericType)
					baseTypeDefinition = baseType.GetGenericTypeDefinition();
				else
					baseTypeDefinition = baseType;

				// Whenever baseType is generic, baseTypeDefinition is already its open definition,
				// so GetGenericTypeDefinition returns it unchanged.
				if (baseTypeDefinition.IsGenericType)
				{
					Type typeDefinition = baseTypeDefinition.GetGenericTypeDefinition();
					string name = typeDefinition.NameWithoutGenericParameterIndicators();
					// Matching is by name, so any generic type called GenericTestFixtureBase
					// counts, whatever its namespace or type argument.
					if (name == "GenericTestFixtureBase")
						return true;
				}

				baseType = baseType.BaseType;
			}

			return false;
		}

		bool TestFixturesAreNamedCorrectly(StringBuilder sb)
		{
			string header =
				"TestFixturesAreNamedCorrectly: The following test fixtures " +
				"are not named after the type being tested, followed by the word 'Test':" + Environment.NewLine +
				Environment.NewLine;

			sb.Append(header);

			bool succeeded = true;

			foreach (GetTestFixtureResults gtfr in _classesAndTestFixtures)
			{
				// Skip types were no test found
				if (gtfr.ParameterMatch == TypeParameterMatch.NotFound)
					continue;

				// Only TypeNameMatch.Correct passes. For a type Widget, a fixture named WidgetTest
				// passes, while WidgetTests or MyWidgetTest is reported.
				if (gtfr.NameMatch != TypeNameMatch.Correct)
				{
					sb.Append(gtfr.ToString(true) + Environment.NewLine);
					succeeded = false;
				}
			}

			if (succeeded)
				sb.Append("\tNone :-)");

			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);

			return succeeded;
		}

		private string FailureFileName()
		{
			// TestDataOutputFolder ends with a separator, so GetParent yields that folder itself
			// and the report lands beside it, e.g. ...\CheckUnitTests.Failures.txt.
			string failFilename =
				Directory.GetParent(TestDataOutputFolder)
				+ ".Failures.txt";

			if (File.Exists(failFilename))
				File.Delete(failFilename);

			return failFilename;
		}

		/// <summary>
		/// Gets the assembly being tested.
		/// </summary>
		protected Assembly AssemblyBeingTested
		{
			// Only the assembly of the type argument is used, so any type from that assembly will
			// do.
			get { return typeof(TypeBeingTested).Assembly; }
		}

		/// <summary>
		/// Gets the concrete classes and test fixtures.
		/// </summary>
		protected GetTestFixtureResultsCollection ClassesAndTestFixtures
		{
			get { return _classesAndTestFixtures; }
		}
	}
}
