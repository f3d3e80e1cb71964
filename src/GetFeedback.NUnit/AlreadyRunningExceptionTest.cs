using System;
using NUnit.Framework;
using NUnit.Extensions;

namespace GetFeedback.NUnit
{

    /// <summary>
    /// Test the <see cref="AlreadyRunningException"/> type.
    /// </summary>
    [TestFixture]
    public class AlreadyRunningExceptionTest : GenericTestFixtureBase<AlreadyRunningException>
    {

        /// <summary>
        /// Test the constructor.
        /// </summary>
        [Test]
        public void ConstructorTest()
        {

            ReportStart();
            
            // Create an operation and call Start, which should put it into the running state
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            NudgeMeOperation operation = new NudgeMeOperation(target, 2, 2);
            // Start must run before the exception is built, as the exception describes an
            // operation that is already in the running state.
            operation.Start();

            // Call the constructor
            ReflectionHelper helper = new ReflectionHelper();
            AlreadyRunningException ex = (AlreadyRunningException) helper.Construct(
                typeof(AlreadyRunningException), 
                new Type[] {typeof(AsynchronousOperation)}, 
                new object[] {operation});

            // Check it worked
            string message = "AsynchronousOperation Nudge me 0 of 2 is already running";
            // The expected text embeds the operation's own description, so changing how
            // NudgeMeOperation reports itself also changes this message.
            Assert.AreEqual(message, ex.Message);

            ReportEnd();
        
        }

    }

}
