/*
 * Exercises the reflection and type helpers of NUnit.Extensions, the XML round trip of fixture
 * results, and the fixture lookup and CheckUnitTests report of the fixture bases. The nested Base
 * and Derived keep a field, a property, a constructor, a method and an event out of plain reach,
 * so the test can reach them only through ReflectionHelper. Celsius and Fahrenheit pair with
 * abstract fixtures named after them, and a fixture type built at run time lets CheckUnitTests run
 * on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using NUnit.Framework;

namespace NUnit.Extensions.Tests
{
	/// <summary>
	/// Tests ReflectionHelper, TypeHelper, the fixture results and their XML form, and the
	/// report of CheckUnitTests.
	/// </summary>
	[TestFixture]
	public class HelperTest : TestFixtureBase
	{
		[Test]
		public void ReflectionHelperReachesHiddenMembers()
		{
			ReportStart();
			ReflectionHelper helper = new ReflectionHelper();
			// The only constructor of Derived that takes a string is private; the argument "x"
			// becomes Label.
			Derived target = (Derived)helper.Construct(typeof(Derived), new[] { typeof(string) }, new object[] { "x" });
			helper.SetFieldValue("_count", target, 5);
			// Label is read as "x" and written back as "xy"; _count is declared private in Base
			// yet is set through a Derived instance.
			helper.SetPropertyValue("Label", target, (string)helper.GetPropertyValue("Label", target) + "y");
			Assert.AreEqual(5, helper.GetFieldValue("_count", target));
			Assert.AreEqual("xy", helper.GetPropertyValue("Label", target));
			Assert.AreEqual(10, helper.ExecuteMethod("Twice", target, new object[] { 5 }));
			// A null argument still picks the string constructor, and leaves Label null.
			Assert.IsNull(helper.GetPropertyValue("Label", helper.Construct(typeof(Derived), new[] { typeof(string) }, new object[] { null })));
			// With no handler the IL is empty; subscribing one makes it non-empty.
			Assert.AreEqual(0, helper.GetEventHandlerIL("Changed", target).Length);
			target.Changed += (sender, e) => Console.WriteLine(sender);
			Assert.Greater(helper.GetEventHandlerIL("Changed", target).Length, 0);
			ReportEnd();
		}

		[Test]
		public void ReflectionHelperRejectsWrongNamesAndArguments()
		{
			ReportStart();
			ReflectionHelper helper = new ReflectionHelper();
			Assert.Throws<InvalidOperationException>(() => helper.GetFieldValue("_missing", new Derived()));
			Assert.Throws<InvalidOperationException>(() => helper.ExecuteMethod("Missing", new Derived(), null));
			// _count is a field, not an event, so the event lookup fails like the missing names
			// above.
			Assert.Throws<InvalidOperationException>(() => helper.GetEventHandlerIL("_count", new Derived()));
			// An int for the string parameter, and then one argument for an empty parameter list,
			// must both be rejected.
			Assert.Throws<ArgumentException>(() => helper.Construct(typeof(Derived), new[] { typeof(string) }, new object[] { 1 }));
			Assert.Throws<ArgumentException>(() => helper.Construct(typeof(Derived), new Type[0], new object[] { null }));
			ReportEnd();
		}

		[Test]
		public void ResultsKeepTheirNamesAndMatchesThroughXml()
		{
			ReportStart();
			GetTestFixtureResultsCollection results = new GetTestFixtureResultsCollection();
			results.Add(new GetTestFixtureResults(typeof(Derived), GetType(), TypeParameterMatch.No, TypeNameMatch.Poor));
			results.Add(new GetTestFixtureResults(typeof(Base), null, TypeParameterMatch.NotFound, TypeNameMatch.NotFound));
			// Each result, including one with no fixture, must come back from the XML round trip
			// equal field for field.
			GetTestFixtureResultsCollection copy = GetTestFixtureResultsCollection.FromXml(results.ToXml());
			Assert.AreEqual(results.Count, copy.Count);
			for (int i = 0; i < results.Count; i++)
				ObjectAssert.AreValueEqual(results[i], copy[i]);
			ReportEnd();
		}

		[Test]
		public void TypeHelperClassifiesTypesForCheckUnitTests()
		{
			ReportStart();
			// The base type is GenericTestFixtureBase<ReflectionHelper>; its generic arity suffix
			// is dropped, as Dictionary`2 becomes Dictionary.
			Assert.AreEqual("GenericTestFixtureBase", typeof(GenericFixture).BaseType.NameWithoutGenericParameterIndicators());
			Assert.AreEqual("Dictionary", typeof(Dictionary<,>).NameWithoutGenericParameterIndicators());
			Assert.IsTrue(TypeHelper.IsSubclassOfRawGeneric(typeof(GenericTestFixtureBase<>), typeof(GenericFixture)));
			// HelperTest derives from TestFixtureBase and not from the generic base, so the check
			// is false.
			Assert.IsFalse(TypeHelper.IsSubclassOfRawGeneric(typeof(GenericTestFixtureBase<>), GetType()));
			Assert.IsTrue(typeof(TypeHelper).IsStatic());
			Assert.IsFalse(typeof(Base).IsStatic());
			ReportEnd();
		}

		[Test]
		public void CheckUnitTestsReportsTypesWithoutFixture()
		{
			ReportStart();
			// A fixture for the types of NUnit.Extensions, which have none, made here so that NUnit does not run it.
			TypeBuilder type = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Unfixtured"), AssemblyBuilderAccess.Run)
				.DefineDynamicModule("Unfixtured").DefineType("Unfixtured", TypeAttributes.Public, typeof(GenericTestFixtureBase<ReflectionHelper>));
			GenericTestFixtureBase<ReflectionHelper> fixture = (GenericTestFixtureBase<ReflectionHelper>)Activator.CreateInstance(type.CreateType());
			fixture.TestFixtureSetup();
			InconclusiveException ex = Assert.Throws<InconclusiveException>(fixture.CheckUnitTests);
			// For a message of the form "... See <path> for details.", splitting on both markers
			// leaves the path at index 1.
			string path = ex.Message.Split(new[] { "See ", " for details." }, StringSplitOptions.None)[1];
			StringAssert.EndsWith("CheckUnitTests.Failures.txt", path);
			// The report must list ReflectionHelper on a tab-indented line of its own.
			StringAssert.Contains("\tReflectionHelper" + Environment.NewLine, File.ReadAllText(path));
			ReportEnd();
		}

		[Test]
		public void GetTestFixtureGivesEachStaticClassItsOwnFixture()
		{
			ReportStart();
			foreach (Type type in new[] { typeof(Celsius), typeof(Fahrenheit) })
			{
				// Each static class must resolve to its own fixture, CelsiusTest or
				// FahrenheitTest, with a correct name match.
				GetTestFixtureResults result = GetTestFixture(type);
				Assert.AreEqual(type.Name + "Test", result.TestFixture.Name);
				Assert.AreEqual(TypeNameMatch.Correct, result.NameMatch);
			}
			ReportEnd();
		}

		public class Base
		{
			private int _count;
			protected string Label { get; set; }
			public event EventHandler Changed;
		}

		public class Derived : Base
		{
			public Derived() { }
			/// <summary>
			/// Private, so it is reached only through helper.Construct in the tests.
			/// </summary>
			private Derived(string label) { Label = label; }
			private int Twice(int value) { return 2 * value; }
		}

		private static class Celsius { }

		private static class Fahrenheit { }

		/// <summary>
		/// Fixtures for the static classes above; NUnit does not run them.
		/// </summary>
		[TestFixture, TestFixtureForStaticClass]
		private abstract class CelsiusTest : TestFixtureBase { }

		[TestFixture, TestFixtureForStaticClass]
		private abstract class FahrenheitTest : TestFixtureBase { }

		/// <summary>
		/// A fixture for the types of NUnit.Extensions, which have none; NUnit does not run it.
		/// </summary>
		private abstract class GenericFixture : GenericTestFixtureBase<ReflectionHelper> { }
	}
}
