using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using NUnit.Framework;

namespace NUnit.Extensions
{
    /// <summary>
    /// This class provides a number of methods and properties that are shared by the developers'
    /// test fixtures. The format used by this .net assembly itself aims to provide an example of how
    /// tests should be constructed.
    /// 
    /// 
    /// Applying the [TestFixture] attribute to this class is not necessary, because
    /// attributes are not inherited by derived classes. It can, however, be convienient to have an
    /// example that can be copied and altered to provide a new test fixture.
    /// </summary>
    public abstract class TestFixtureBase
    {
        #region Fields (4)

        private System.Random _random;
        private string _mostRecentTestCaseName;
        private bool _reportStartHasBeenCalled;
        private Collection<Type> _allLoadedTestFixtures;
        #endregion Fields

        /// <summary>
        /// Called once before any tests have been run.
        /// </summary>
        [TestFixtureSetUp]
        public virtual void TestFixtureSetup()
        {
            // do nothing
        }

        /// <summary>
        /// Called before every test is run.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SetUp]
        public virtual void Setup()
        {
            try
            {
                // The input folder must already exist, while the output folder is created. Any
                // exception here, including the one for a missing input folder, becomes a test
                // failure carrying the full exception text.
                CheckDirectoryExists(TestDataInputFolder, false);
                CheckDirectoryExists(TestDataOutputFolder, true);
            }
            catch (Exception ex)
            {
                String message = "Exception in TestFixtureBase.SetUp method: " + ex.ToString();
                Assert.Fail(message);
            }
        }

        /// <summary>
        /// Called after every test has finished. Tears down the test and checks that
        /// ReportStart has been called in the test.
        /// </summary>
        /// <exception cref="AssertionException">If ReportStart has not been called.</exception>
        [TearDown]
        public virtual void Teardown()
        {
            // Every test must call ReportStart. The flag set there is checked here and then
            // cleared, so each test has to set it again.
            if (!_reportStartHasBeenCalled)
            {
                String message = "ReportStart has not been called!";
                PrintStackTrace();
                throw new AssertionException(message);
            }
            // Cleared so the next test in the fixture cannot pass on this test's call.
            _reportStartHasBeenCalled = false;
        }

        #region Methods (25)

        /// <summary>
        /// Check that all test fixtures are derived from this class.
        /// </summary>
        /// <exception cref="AssertionException">If any loaded test fixture is not derived from
        /// TestFixtureBase or an NUnitForm test class.</exception>
        [Test]
        public virtual void TestFixturesMustDeriveFromTestFixtureBase()
        {
            ReportStart();

            Collection<string> namesOfInvalidTestFixtures = new Collection<string>();

            // Loop through all the test fixture types that have been loaded in this app domain...
            foreach (Type type in AllLoadedTestFixtures)
            {
                // A fixture passes if it derives from TestFixtureBase or from one of the NUnitForm
                // base classes, which are matched by name.
                if (IsTestFixture(type) &&
                    (!type.IsSubclassOf(typeof(TestFixtureBase))))
                {
                    if (!IsDerivedFromNUnitFormTest(type))
                    {
                        namesOfInvalidTestFixtures.Add(type.Name);
                    }
                }
            }

            // If any were found, a string is built of all the test fixtures not derived
            // from TestFixtureBase and a message gets thrown.
            if (namesOfInvalidTestFixtures.Count > 0)
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("The following test fixtures are not derived from ");
                stringBuilder.Append("TestFixtureBase:  ");

                foreach (String name in namesOfInvalidTestFixtures)
                {
                    stringBuilder.Append(name + "   ");
                }

                // ReportEnd is called before throwing, since the throw leaves the method.
                ReportEnd();
                throw new AssertionException(stringBuilder.ToString());
            }

            ReportEnd();
        }

        #endregion Methods

        #region Properties (11)

        /// <summary>
        /// Returns the name of the most derived test fixture type. The prefixed
        /// namespace is not returned.
        /// </summary>
        protected string TestFixtureName
        {
            // Type.Name carries no namespace, but a generic fixture keeps its arity suffix, such
            // as `1.
            get { return CurrentTestFixture.Name; }
        }

        /// <summary>
        /// Returns the name of the current test case. Looks for the method in the call
        /// stack that has one of the following attributes:
        /// <list type="">
        ///     <item>[Test]</item>
        ///     <item>[SetUp]</item>
        ///     <item>[TearDown]</item>
        ///     <item>[TestFixtureSetUp]</item>
        ///     <item>[TestFixtureTearDown]</item>
        /// </list>
        /// 
        /// If no such method can be found, the method throws an InvalidOperationException.
        /// </summary>
        protected static string TestCaseName
        {
            get { return CurrentTestCase.Name; }
        }

        /// <summary>
        /// Gets the name of the method that was previously passed to ReportStart as a string.
        /// </summary>
        protected string MostRecentTestCaseName
        {
            get { return _mostRecentTestCaseName; }
        }

        /// <summary>
        /// Returns the name of the directory in which data used by the test cases and fixtures is
        /// stored for read operations. Each test case may redefine this value, so it should not be
        /// cached.
        /// </summary>
        protected static string TestDataInputFolder
        {
            get
            {
                // The path is relative to the current directory and is checked on every read, so
                // reading it throws InvalidOperationException when the folder is missing.
                String result = "TestData" + Path.DirectorySeparatorChar + "Input" +
                                Path.DirectorySeparatorChar;
                TestFixtureBase.CheckDirectoryExists(result, false);
                return result;
            }
        }

        /// <summary>
        /// Returns a name of the directory in which data produced by the test can be written, named
        /// using the name of the test fixture, which is returned by the TestFixtureName property,
        /// and the TestCaseName property. If the required directory does not exist, it is created.
        /// </summary>
        protected string TestDataOutputFolder
        {
            get
            {
                // Built from the fixture type and the current test method, so each test writes to
                // its own folder, e.g. TestData\Output\WidgetTest\CheckUnitTests\ on Windows.
                // Reading it outside a suitably attributed NUnit method throws from
                // CurrentTestCase.
                String result = "TestData" + Path.DirectorySeparatorChar + "Output" +
                                Path.DirectorySeparatorChar +
                                TestFixtureName + Path.DirectorySeparatorChar +
                                TestCaseName + Path.DirectorySeparatorChar;
                // Creates the folder, including any missing parents, on every read.
                TestFixtureBase.CheckDirectoryExists(result, true);
                return result;
            }
        }

        /// <summary>
        /// Returns a random number generator. On the first call, creates a random number generator
        /// that is seeded from the time, but on subsequent calls, returns the same generator.
        /// </summary>
        protected Random TheRandom
        {
            get
            {
                // Created lazily once per fixture instance and seeded from the clock, so values
                // differ between runs and a failure may not repeat.
                if (_random == null)
                {
                    _random = new Random();
                }

                return _random;
            }
        }

        /// <summary>
        /// Gets a collection of all types in this app domain that have been decorated with the
        /// [TestFixture] attribute. It does this by finding all dll files in the current directory
        /// and loading them. Then it builds up a collection of all the unique types decorated with
        /// [TestFixture] attributes. 
        /// </summary>
        /// <exception cref="AssertionException">If one of the types in the assembly could
        /// not be loaded because a type on which it is dependant is not available in the
        /// current path.</exception>
        protected Collection<Type> AllLoadedTestFixtures
        {
            get
            {
                // Built once per fixture instance and then reused. The directory scan and the type
                // loading happen only on the first read.
                if (_allLoadedTestFixtures == null)
                {
                    Collection<Assembly> assemblies = new Collection<Assembly>();
                    // The current directory is scanned, and every DLL found there is loaded into
                    // this app domain with Assembly.LoadFrom.
                    string[] dlls = Directory.GetFiles(Directory.GetCurrentDirectory());
                    foreach (string dll in dlls)
                    {
                        // The suffix test is case-sensitive, so files named with an upper-case
                        // .DLL are not loaded.
                        if (dll.EndsWith(".dll"))
                        {
                            try
                            {
                                assemblies.Add(Assembly.LoadFrom(dll));
                            }
                            catch (BadImageFormatException)
                            {
                                // A native library, which holds no test fixtures
                            }
                        }
                    }
                    _allLoadedTestFixtures = new Collection<Type>();
                    try
                    {
                        foreach (Assembly assembly in assemblies)
                        {
                            // GetTypes throws ReflectionTypeLoadException when a type's dependency
                            // cannot be resolved. Its loader exceptions become the assertion
                            // message.
                            Type[] allTypesInAssembly = assembly.GetTypes();
                            foreach (Type type in allTypesInAssembly)
                            {
                                if (IsTestFixture(type))
                                {
                                    _allLoadedTestFixtures.Add(type);
                                }
                            }
                        }
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        StringBuilder message = new StringBuilder();
                        foreach (Exception loaderException in ex.LoaderExceptions)
                        {
                            message.AppendLine(loaderException.ToString());
                            message.AppendLine();
                        }
                        // Reset so the next read retries the whole scan instead of returning a
                        // partial list.
                        _allLoadedTestFixtures = null;
                        throw new AssertionException(message.ToString());
                    }
                }

                return _allLoadedTestFixtures;
            }
        }

        /// <summary>
        /// Returns the MethodBase of the current test case. The test case will be the most recent
        /// method in the call stack that has one of the following attributes:
        /// <list type="">
        ///     <item>[Test]</item>
        ///     <item>[SetUp]</item>
        ///     <item>[TearDown]</item>
        ///     <item>[TestFixtureSetUp]</item>
        ///     <item>[TestFixtureTearDown]</item>
        /// </list>
        /// If no such method can be found, the method throws an InvalidOperationException.
        /// </summary>
        protected static MethodBase CurrentTestCase
        {
            get
            {
                // Frame 0 is this getter. The first frame found with a matching attribute wins, so
                // a helper called from a [Test] method reports the test method.
                StackTrace trace = new StackTrace();

                // The for-loop starts at one to skip past this method.
                for (int i = 1; i < trace.FrameCount; i++)
                {
                    StackFrame frame = trace.GetFrame(i);
                    MethodBase method = frame.GetMethod();

                    Attribute[] attributes = Attribute.GetCustomAttributes(method);
                    foreach (Attribute attribute in attributes)
                    {
                        if (attribute is TestAttribute ||
                            attribute is SetUpAttribute ||
                            attribute is TearDownAttribute ||
                            attribute is TestFixtureSetUpAttribute ||
                            attribute is TestFixtureTearDownAttribute)
                        {
                            return method;
                        }
                    }
                }

                string message = "No method decorated with a suitable NUnit method attribute within " +
                                 "a class decorated with the [TestFixture] attribute could be " +
                                 "found in the call stack.";
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Returns the MemberInfo of the test fixture in which the current test case was run.
        /// </summary>
        protected static MemberInfo DeclaringTestFixture
        {
            // DeclaringType is the class that declares the running test method. It differs from
            // CurrentTestFixture when the method is inherited.
            get { return CurrentTestCase.DeclaringType; }
        }

        /// <summary>
        /// Returns the MemberInfo of the most derived type, which may not be the actual test
        /// fixture.
        /// </summary>
        protected MemberInfo CurrentTestFixture
        {
            // This is the runtime type of the instance, so inside a base-class method it names the
            // derived fixture being run.
            get { return GetType(); }
        }
        #endregion Properties

        #region Methods (5)

        /// <summary>
        /// Print the current stack trace using the console. Refer to MSDN documentation
        /// for details about how to interpret the stack trace.
        /// </summary>
        protected static void PrintStackTrace()
        {
            StackTrace stackTrace = new StackTrace();
            Console.WriteLine(stackTrace.ToString());
        }

        /// <summary>
        /// This method must be called at the start of the test. It generates output which the developer can
        /// view for debugging purposes and is used by the TearDown method to check that you have written a test
        /// correctly. The ReportStart method should be called by every test. The ReportEnd method should be
        /// called at all exit points from a test.
        /// </summary>
        protected void ReportStart()
        {
            WriteMessage("Start");

            // WriteMessage above already walks the stack for the test name. When no method with a
            // suitable NUnit attribute is on the stack it throws InvalidOperationException before
            // the flag is set.
            _mostRecentTestCaseName = TestCaseName;
            _reportStartHasBeenCalled = true;
        }

        /// <summary>
        /// Marks the end of a test. See ReportStart for details about how to use this method.
        /// </summary>
        protected void ReportEnd()
        {
            WriteMessage("Finish");
        }

        /// <summary>
        /// Writes a message to the screen with the name of the test fixture and the name of the test case
        /// prefixed.
        /// </summary>
        /// <param name="message">Message to write.</param>
        protected void WriteMessage(string message)
        {
            string testFixtureName = TestFixtureName;
            string declaringTestFixtureName = DeclaringTestFixture.Name;
            string fixtureNames;
            // For an inherited test both names are shown, e.g.
            // "WidgetTest:GenericTestFixtureBase`1" for CheckUnitTests run in WidgetTest.
            if (testFixtureName == declaringTestFixtureName)
            {
                fixtureNames = testFixtureName;
            }
            else
            {
                fixtureNames = testFixtureName + ":" + declaringTestFixtureName;
            }

            // DateTime.Now is local time, formatted by the current culture.
            string textToDisplay = DateTime.Now + ": " + fixtureNames + "." + TestCaseName + ": " + message;
            Console.WriteLine(textToDisplay);
        }

        /// <summary>
        /// Test a simple int32 property, which means one such that ToString on the instance returns the value
        /// last set in the property. The property must not have any side-affects. Except it can throw an
        /// ArgumentOutOfRange exception.
        /// </summary>
        /// <param name="propertyName">Name of the property to test.</param>
        /// <param name="instance">Instance of the property to test.</param>
        protected void TestSimpleInt32Property(string propertyName, object instance)
        {
            // The bounds are Int32.MinValue and Int32.MaxValue, so both out-of-range checks are
            // skipped.
            TestSimpleInt32Property(propertyName, instance, Int32.MinValue, Int32.MaxValue);
        }

        /// <summary>
        /// Test a simple int32 property, which means one such that ToString on the instance returns the value
        /// last set in the property. The property must not have any side-affects. Except it can throw an
        /// ArgumentOutOfRange exception. The test will not pass int32.MinValue to the property if the minimum
        /// is not specified explictly. The test will not pass int32.MaxValue to the property if the maximum
        /// is not specified explictly.
        /// </summary>
        /// <param name="propertyName">Name of the property to test.</param>
        /// <param name="instance">Instance of the property to test.</param>
        /// <param name="minimum">Minimum value for which an ArgumentOutOfRangeException should not be thrown.
        /// If this number is specified, you should test that the property throws an ArgumentOutOfRange
        /// exception when passed minimum - 1.</param>
        /// <param name="maximum">Maximum value for which an ArgumentOutOfRangeException should not be thrown.
        /// If this number is specified, you should test that the property throws an ArgumentOutOfRange
        /// exception when passed maximum + 1.</param>
        protected void TestSimpleInt32Property(string propertyName, object instance, int minimum, int maximum)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // The range is taken as long because maximum - minimum overflows int. For the defaults
            // it is 4294967295, giving an increment divisor of 42949672 and a lower-limit divisor
            // of 429496729.
            long range = (long) maximum - (long) minimum;
            int divisorForIncrement = (int) (range/100L);
            int divisorForLowerLimit = (int) (range/10L);

            PropertyInfo propertyInfo = instance.GetType().GetProperty(propertyName);
            // Two 10% points are effectively removed from this loop so that neither minimum nor maximum
            // can be passed to the property (because passing the minimum and maximum is tested later
            // on in this method).
            for (int i = minimum; i < maximum - divisorForLowerLimit; i += Math.Max(1, TheRandom.Next(divisorForIncrement, divisorForLowerLimit)))
            {
                propertyInfo.SetValue(instance, i, null);
                // The getter must hand back the value just set as an int, otherwise the cast
                // throws.
                int value = (int) propertyInfo.GetValue(instance, null);
                Assert.AreEqual(i, value);
            }

            // This guard stops minimum - 1 from wrapping round to Int32.MaxValue. With the default
            // minimum the lower bound is not tested.
            if (minimum != Int32.MinValue)
            {
                try
                {
                    propertyInfo.SetValue(instance, minimum - 1, null);
                    string message = "The property " + propertyName +
                                     " did not throw an ArgumentOutOfRangeException when passed a value smaller than " +
                                     minimum;
                    // This is thrown inside the try but is not caught below, because only
                    // TargetInvocationException is caught. PropertyInfo.SetValue wraps anything
                    // the setter throws in that type.
                    throw new AssertionException(message);
                }
                catch (TargetInvocationException ex)
                {
                    CheckArgumentException(ex);
                }
            }

            // The same guard for maximum + 1, which would wrap to Int32.MinValue.
            if (maximum != Int32.MaxValue)
            {
                try
                {
                    propertyInfo.SetValue(instance, maximum + 1, null);
                    string message = "The property " + propertyName +
                                     " did not throw an ArgumentOutOfRangeException when passed a value greater than " +
                                     maximum;
                    throw new AssertionException(message);
                }
                catch (TargetInvocationException ex)
                {
                    CheckArgumentException(ex);
                }
            }
        }

        private static void CheckArgumentException(Exception ex)
        {
            ArgumentOutOfRangeException innerException = ex.InnerException as ArgumentOutOfRangeException;
            // The message names the inner exception when there is one, otherwise the wrapper
            // itself.
            string message = "Exception thrown was " +
                             (ex.InnerException != null ? ex.InnerException.GetType().Name : ex.GetType().Name) +
                             " rather than ArgumentOutOfRangeException";

            Assert.IsNotNull(innerException, message);
            // A property setter's implicit parameter is named "value", so the setter must pass
            // that name to the exception.
            Assert.AreEqual("value", innerException.ParamName);
        }

        /// <summary>
        /// Test a simple stirng property, which means one such that ToString on the instance returns the value
        /// last set in the property. The property must not have any side-affects. Can throw any exception.
        /// </summary>
        /// <param name="propertyName">Name of the property to test.</param>
        /// <param name="instance">Instance of the property to test.</param>
        protected void TestSimpleStringProperty(string propertyName, object instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Each round sets and reads back a fresh random string, and the property must return
            // exactly the string that was set.
            for (int i = 0; i < 100; i++)
            {
                int length = TheRandom.Next(1, 100); // Between 1 and 99
                char[] characters = new char[length];
                for (int j = 0; j < length; j++)
                {
                    characters[j] = (char) TheRandom.Next(32, 255); // Character codes 32 to 254.
                }
                string expected = new string(characters);

                PropertyInfo propertyInfo = instance.GetType().GetProperty(propertyName);
                propertyInfo.SetValue(instance, expected, null);
                string actual = (string) propertyInfo.GetValue(instance, null);

                Assert.AreEqual(expected, actual);
            }
        }

        /// <summary>
        /// Tries to find the test fixture for a type in this assembly. Returns an instance
        /// of GetTestFixtureResults which contains the
        /// type of the test fixture or null if one could not be found.
        /// </summary>
        /// <returns>A result, which if it was successful, contains the type of the test
        /// fixture for the type being tested.</returns>
        /// <param name="typeBeingTested">The type for which to find the test fixture.</param>
        /// <exception cref="ArgumentNullException">If typeBeingTested is null.</exception>
        /// <exception cref="ArgumentException">If typeBeingTested is a type provided by
        /// Microsoft and has no user-accessible test fixture.</exception>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
        protected GetTestFixtureResults GetTestFixture(Type typeBeingTested)
        {
            if (typeBeingTested == null)
            {
                throw new ArgumentNullException("typeBeingTested");
            }

            // Framework types are refused outright, so callers must filter them out first.
            if (TypeHelper.IsDotNetFrameworkType(typeBeingTested))
            {
                string message = "It makes no sense to look for a test fixture for the type " +
                                 typeBeingTested.Name + " because it is part of the .net framework";
                throw new ArgumentException(message, "typeBeingTested");
            }

            // Static types are matched by name only, and only against fixtures marked with
            // TestFixtureForStaticClassAttribute.
            if (TypeHelper.IsStatic(typeBeingTested))
            {
                return GetTestFixtureForStaticType(typeBeingTested);
            }

            // A non-static type is matched first by the type argument given to
            // GenericTestFixtureBase, and by name only when that finds nothing.
            GetTestFixtureResults result = GetTestFixtureByTypeParameter(typeBeingTested);

            if (result.TestFixture == null)
            {
                result = GetTestFixtureByName(typeBeingTested);
            }

            return result;
        }

        /// <summary>
        ///  Gets a test fixture for the Type typeBeingTested, on the assumption that
        /// that type is static.
        /// </summary>
        /// <param name="typeBeingTested">An static type that the developer needs to test.</param>
        /// <returns>A GetTestFixtureResult with the test fixture if one was found for the static class.</returns>
        protected GetTestFixtureResults GetTestFixtureForStaticType(Type typeBeingTested)
        {
            // There is not generic parameter to inspect here, so the only way to match the
            // name of the test fixture.

            foreach (Type testFixture in AllLoadedTestFixtures)
            {
                if (IsTestFixtureForStaticClass(testFixture))
                {
                    // The first static-class fixture with any name match is returned, even when a
                    // better-named one comes later.
                    TypeNameMatch match = QualityOfTestFixtureName(testFixture, typeBeingTested);

                    if (match != TypeNameMatch.None)
                    {
                        return new GetTestFixtureResults(typeBeingTested, testFixture,
                                                         TypeParameterMatch.TypeBeingTestedIsStatic, match);
                    }
                }
            }

            return new GetTestFixtureResults(typeBeingTested, null, TypeParameterMatch.NotFound, TypeNameMatch.NotFound);
        }

        /// <summary>
        /// Find a test fixture by matching the type parameter used in a particular generic test
        /// fixture to the typeBeingTested.
        /// </summary>
        /// <param name="typeBeingTested">The type for which to find the test fixture.</param>
        /// <returns>A GetTestFixtureResult, which may not contain a test fixture if one was not
        /// found.</returns>
        protected GetTestFixtureResults GetTestFixtureByTypeParameter(Type typeBeingTested)
        {
            GetTestFixtureResults result = GetTestFixtureByTypeParameter(typeBeingTested, TypeParameterMatch.Yes);

            if (result != null)
            {
                return result;
            }
            else
            {
                // The private overload returns null when nothing matched, and that is turned into
                // a NotFound result so callers always get a non-null result.
                return new GetTestFixtureResults(typeBeingTested, null, TypeParameterMatch.NotFound, TypeNameMatch.NotFound);
            }
        }

        /// <summary>
        /// Gets the test fixture by type parameter.
        /// </summary>
        /// <param name="typeBeingTested">The type being tested.</param>
        /// <param name="requiredParameterMatch">The required parameter match.</param>
        /// <returns>The result with the best name match, or null if no test fixture has
        /// the required parameter match.</returns>
        private GetTestFixtureResults GetTestFixtureByTypeParameter(Type typeBeingTested, TypeParameterMatch requiredParameterMatch)
        {
            GetTestFixtureResults result = null;

            foreach (Type testFixture in AllLoadedTestFixtures)
            {
                TypeParameterMatch parameterMatch = QualityOfTypeParameter(testFixture, typeBeingTested);
                if (parameterMatch == requiredParameterMatch)
                {
                    TypeNameMatch nameMatch = QualityOfTestFixtureName(testFixture, typeBeingTested);
                    // The strict comparison keeps the first fixture among equal name matches. A
                    // Correct name ends the search at once.
                    if (result == null || nameMatch > result.NameMatch)
                    {
                        result = new GetTestFixtureResults(typeBeingTested, testFixture, parameterMatch, nameMatch);
                        if (nameMatch == TypeNameMatch.Correct)
                        {
                            return result;
                        }
                    }      
                }
            }
            return result;
        }

        /// <summary>
        /// Find a test fixture by matching the name of the test fixture to the type being tested.
        /// </summary>
        /// <param name="typeBeingTested">The type for which to find the test fixture.</param>
        /// <returns>A GetTestFixtureResult, which may not contain a test fixture if one was not
        /// found.</returns>
        protected GetTestFixtureResults GetTestFixtureByName(Type typeBeingTested)
        {
            // Passes run from the best name match to the worst, and each returns the first fixture
            // at that level. A fixture whose name match is None is never chosen.
            GetTestFixtureResults result = GetTestFixtureByName(typeBeingTested, TypeNameMatch.Correct);
            if (result != null)
            {
                return result;
            }

            result = GetTestFixtureByName(typeBeingTested, TypeNameMatch.Good);
            if (result != null)
            {
                return result;
            }

            result = GetTestFixtureByName(typeBeingTested, TypeNameMatch.Poor);
            if (result != null)
            {
                return result;
            }

            return new GetTestFixtureResults(typeBeingTested, null, TypeParameterMatch.NotFound, TypeNameMatch.NotFound);
        }

        /// <summary>
        /// Returns the first fixture at exactly the required name quality, together with its
        /// parameter match, or null.
        /// </summary>
        private GetTestFixtureResults GetTestFixtureByName(Type typeBeingTested, TypeNameMatch requiredNameMatch)
        {
            foreach (Type testFixture in AllLoadedTestFixtures)
            {
                TypeNameMatch nameMatch = QualityOfTestFixtureName(testFixture, typeBeingTested);
                if (nameMatch == requiredNameMatch)
                {
                    TypeParameterMatch parameterMatch = QualityOfTypeParameter(testFixture, typeBeingTested);
                    return new GetTestFixtureResults(typeBeingTested, testFixture, parameterMatch, nameMatch);
                }
            }

            return null;
        }

        /// <summary>
        /// A type is identified as a test fixture if it has the attribute TestFixtureAttribute.
        /// </summary>
        /// <param name="typeToTest">A type/class to test.</param>
        /// <returns>True if the type is a test fixture.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
        protected static bool IsTestFixture(Type typeToTest)
        {
            Attribute attribute = null;
            try
            {
                attribute = Attribute.GetCustomAttribute(typeToTest, typeof (TestFixtureAttribute));
            }
            catch (AmbiguousMatchException)
            {
                // More than one such attribute was found, so the type has it.
                return true;
            }

            if (attribute == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A type is identified as a test fixture for a static class if it has the attribute
        /// TestFixtureForStaticClassAttribute.
        /// </summary>
        /// <param name="typeToTest">A type/class to test.</param>
        /// <returns>True if the type is a test fixture for a static class.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters")]
        protected static bool IsTestFixtureForStaticClass(Type typeToTest)
        {
            Attribute attribute = Attribute.GetCustomAttribute(typeToTest, typeof (TestFixtureForStaticClassAttribute));

            if (attribute == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests whether the type inherits from either NUnitForm.NUnitFormTest
        /// or NUnitForm.NUnitFormAssertTest or NUnitForm.NUnitFormAssertionTest.
        /// </summary>
        /// <param name="typeToTest">Type of unit test.</param>
        /// <returns>True if the type typeToTest is derived from either NUnitFormTest or
        /// NUnitFormAssertTest or NUnitFormAssertionTest.</returns>
        protected static bool IsDerivedFromNUnitFormTest(Type typeToTest)
        {
            if (typeToTest == null)
            {
                throw new ArgumentNullException("typeToTest");
            }

            // If you find a new base class name in the N-Unit form testing library, add it here.
            for (Type typeToTestBaseType = typeToTest;
                 !TypeHelper.IsDotNetFrameworkType(typeToTestBaseType);
                 typeToTestBaseType = typeToTestBaseType.BaseType)
            {
                // Matching by simple name means no reference to the NUnitForms library is needed.
                // The type itself is checked before its bases, and the climb stops at the first
                // .NET framework type.
                if (typeToTestBaseType.Name == "NUnitFormTest" ||
                    typeToTestBaseType.Name == "NUnitFormAssertionTest" ||
                    typeToTestBaseType.Name == "NUnitFormAssertTest")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether the directory named in path exists. Throws an exception if it does not
        /// or optionally creates it if it does not.
        /// </summary>
        /// <param name="path">The directory to check to exist.</param>
        /// <param name="createIfDoesNotExist">Whether to create the directory if it does not exist.</param>
        /// <exception cref="InvalidOperationException">Thrown if the directory does not exist.</exception>
        protected static void CheckDirectoryExists(string path, bool createIfDoesNotExist)
        {
            if (!Directory.Exists(path))
            {
                if (createIfDoesNotExist)
                {
                    // Directory.CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(path);
                }
                else
                {
                    // If the directory is not found, throw an exception.
                    string message = "The directory " + Path.GetFullPath(path) + " does not exist.";
                    throw new InvalidOperationException(message);
                }
            }
        }

        /// <summary>
        /// Measures the quality by which the testFixture's name matches the typeBeingTested's name. The better
        /// the match the more likely it is that testFixture is a test fixture for typeBeingTested.
        /// </summary>
        /// <param name="testFixture">The test fixture to compare.</param>
        /// <param name="typeBeingTested">The type being tested to compare.</param>
        /// <returns>A TypeNameMatch enum value specifying the quality of match.</returns>
        protected static TypeNameMatch QualityOfTestFixtureName(Type testFixture, Type typeBeingTested)
        {
            string testFixtureName = TypeHelper.NameWithoutGenericParameterIndicators(testFixture);
            string typeBeingTestedName = TypeHelper.NameWithoutGenericParameterIndicators(typeBeingTested);
            // Order matters: WidgetTest also starts with Widget, so Correct is tested before Good.
            // For type Widget, WidgetTest is Correct, WidgetTests is Good, MyWidgetTest is Poor
            // and GadgetTest is None.
            if (testFixtureName == typeBeingTestedName + "Test")
            {
                return TypeNameMatch.Correct;
            }

            if (testFixtureName.StartsWith(typeBeingTestedName))
            {
                return TypeNameMatch.Good;
            }

            if (testFixtureName.Contains(typeBeingTestedName))
            {
                return TypeNameMatch.Poor;
            }

            return TypeNameMatch.None;
        }

        /// <summary>
        /// Measures the quality by which the testFixture uses the same parameter type as the
        /// typeBeingTested.
        /// </summary>
        /// <param name="testFixture">The test fixture to compare.</param>
        /// <param name="typeBeingTested">The type being tested to compare.</param>
        /// <returns>A TypeParameterMatch enum value specifying the quality of match</returns>
        protected static TypeParameterMatch QualityOfTypeParameter(Type testFixture, Type typeBeingTested)
        {
            if (testFixture == null)
            {
                throw new ArgumentNullException("testFixture");
            }

            if (typeBeingTested == null)
            {
                throw new ArgumentNullException("typeBeingTested");
            }

            // Static types are reported as such before any fixture is inspected, so this never
            // returns Yes for them.
            if (TypeHelper.IsStatic(typeBeingTested))
            {
                return TypeParameterMatch.TypeBeingTestedIsStatic;
            }

            if (!TypeHelper.IsSubclassOfRawGeneric(typeof (GenericTestFixtureBase<>), testFixture))
            {
                return TypeParameterMatch.TestFixtureIsNotDerivedFromGenericTestFixtureBase;
            }
            
            // Walks up to the GenericTestFixtureBase level of the chain to read its type argument.
            // This relies on the subclass check above, since BaseType otherwise eventually becomes
            // null.
            Type baseOfTestFixture = testFixture;
            while (TypeHelper.NameWithoutGenericParameterIndicators(baseOfTestFixture) !=
                   "GenericTestFixtureBase")
            {
                baseOfTestFixture = baseOfTestFixture.BaseType;
            }

            Type[] parameters = baseOfTestFixture.GetGenericArguments();
            // Only the first generic argument and the first constraint take part in any comparison
            // below.
            if (typeBeingTested.IsGenericType)
            {
                // Both types could have constraints, such as T : IFoo for something like
                // List<T>.
                if (parameters[0].IsGenericParameter)
                {
                    Type[] constraints = parameters[0].GetGenericParameterConstraints();
                    if (constraints.Length <= 0)
                    {
                        // Generic fixture is not constrainted so must use a constraint.
                        return TypeParameterMatch.No;
                    }
                    else
                    {
                        Type[] typeBeingTestedParameters = typeBeingTested.GetGenericArguments();
                        if (typeBeingTestedParameters[0].IsGenericParameter)
                        {
                            Type[] typeBeingTestedConstraints = typeBeingTestedParameters[0].GetGenericParameterConstraints();
                            if (typeBeingTestedConstraints.Length > 0 && typeBeingTestedConstraints[0] == constraints[0])
                            {
                                return TypeParameterMatch.Yes;
                            }
                        }
                        else
                        {
                            // Fixture is constrained, so must require that exact constraint.
                            if (typeBeingTestedParameters[0] == constraints[0])
                            {
                                return TypeParameterMatch.Yes;
                            }
                        }
                    }
                }
                else
                {
                    // A closed argument such as GenericTestFixtureBase<List<int>> matches List<T>
                    // by name alone, ignoring the type arguments.
                    if (TypeHelper.NameWithoutGenericParameterIndicators(parameters[0]) ==
                        TypeHelper.NameWithoutGenericParameterIndicators(typeBeingTested))
                    {
                        return TypeParameterMatch.Yes;
                    }
                }

                return TypeParameterMatch.No;
            }
            else
            {
                if (parameters.Length > 0)
                {
                    // The usual form, WidgetTest : GenericTestFixtureBase<Widget>, matches here by
                    // exact type identity.
                    if (parameters[0] == typeBeingTested)
                    {
                        return TypeParameterMatch.Yes;
                    }
                    else
                    {
                        if (parameters[0].IsGenericParameter)
                        {
                            Type[] constraints = parameters[0].GetGenericParameterConstraints();
                            if (constraints.Length <= 0)
                            {
                                // Generic fixture is not constrainted so must use a constraint.
                                return TypeParameterMatch.No;
                            }
                            else
                            {
                                // The constraint is matched only by simple name, so same-named
                                // types in different namespaces also match.
                                if (constraints[0].Name == typeBeingTested.Name)
                                {
                                    return TypeParameterMatch.Yes;
                                }
                            }
                        }
                    }
                }
            }

            return TypeParameterMatch.No;
        }

        protected static void ShowTextFile(string path)
        {
            // Process.Start returns without waiting. Disposing the Process object releases its
            // handle and leaves Notepad open.
            Process process = new Process();
            process.StartInfo.FileName = "notepad.exe";
            process.StartInfo.Arguments = path;
            process.Start();
            process.Dispose();
        }

        #endregion Methods
    }
}
