using NUnit.Framework;
using NUnit.Extensions;


namespace GetFeedback.NUnit
{
    /// <summary>
    /// Test the <see cref="SynchronizeInvokeStub"/> type.
    /// </summary>
    [TestFixture]
    public class SynchronizeInvokeStubTest : GenericTestFixtureBase<SynchronizeInvokeStub>
    {
     
        /// <summary>
        /// Ignored placeholder test for <see cref="SynchronizeInvokeStub"/>.
        /// </summary>
        [Test]
        [Ignore("Write some tests for SynchronizeInvokeStub")]
        public void WriteSomeTests()
        {
            ReportStart();
            Assert.Fail("Write some tests for SynchronizeInvokeStub");
            ReportEnd();
        }

    }

}
