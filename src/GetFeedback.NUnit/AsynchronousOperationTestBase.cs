using System;

using NUnit.Framework;
using System.Threading;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using NUnit.Extensions;

namespace GetFeedback.NUnit
{
    /// <summary>
    /// A generic base class for testing <see cref="AsynchronousOperation"/> types.
    /// </summary>
    /// <typeparam name="TypeBeingTested">The type being tested.</typeparam>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public abstract class AsynchronousOperationTestBase<TypeBeingTested> : GenericTestFixtureBase<TypeBeingTested>
        where TypeBeingTested : AsynchronousOperation
    {

        /// <summary>
        /// Provides a set of instances of the operation being tested that are used in 
        /// <see cref="RequestCancel"/>.
        /// </summary>
        protected abstract Collection<AsynchronousOperation> InstancesForCancelTest { get; }


        /// <summary>
        /// Each test gets a fresh stub. The base setup runs first.
        /// </summary>
        public override void Setup()
        {
            base.Setup();
            _target = new SynchronizeInvokeStub();
        }


        /// <summary>
        /// The stub is disposed before the base teardown, the reverse of the setup order.
        /// </summary>
        public override void Teardown()
        {
            _target.Dispose();
            base.Teardown();
        }


        /// <summary>
        /// Test canceling an operation while it is in the <c>StartOperation</c> loop.
        /// </summary>
        [Test]
        [SuppressMessage("Microsoft.Globalization", 
            "CA1307:SpecifyStringComparison", MessageId="System.String.StartsWith(System.String)")]
        public void RequestCancel()
        {

            ReportStart();

            // Read the property once, since an implementation may build new instances on every
            // call.
            Collection<AsynchronousOperation> instancesForCancelTest = InstancesForCancelTest;
            int index = 0;
            foreach (AsynchronousOperation operation in instancesForCancelTest)
            {

                string operationDescription = operation.GetType().Name + "[" + index + "]";
                WriteMessage("Starting " + operationDescription);

                // All instances share the one Target. Each is waited on below, so the previous
                // operation has finished before the next is assigned.
                Target.Operation = operation;

                Exception exception = null;
                operation.Failed += delegate(object sender, ThreadExceptionEventArgs e)
                {
                    exception = e.Exception;
                };

                int canceledCount = 0;
                operation.Canceled += delegate(object sender, EventArgs e)
                {
                    canceledCount++;
                };

                // The clients have several choices in how they do this, because the 
                // conditions of the operation are under their control. Two obvious ways
                //   1) have a delay loop in the operation: for (int i = 0; i < 1000000. i++) {};
                //   2) have the operation sleep for a known period of time: Thread.Sleep(500);
                // Neither of these are particularly desirable:
                //   1) depends on the speed of the processor, so won't be very portable 
                //   2) we are just killing time (wasting our lives!) 
                // One solution is to allow a callback, so the operation will wait for an 
                // instruction that it should continue, or cancel itself.

                Target.StartOperation();
                // Give the operation time to enter its loop before cancelling.
                Thread.Sleep(500);

                WriteMessage("Canceling " + operationDescription);
                DateTime start = DateTime.Now;
                Target.CancelOperation();
                // 50 is the period in milliseconds between done checks, as in RunInBackground.
                Target.WaitUntilOperationDone(false, 50);
                DateTime end = DateTime.Now;

                WriteMessage("Returned from " + operationDescription);

                if (exception != null)
                {
                    Assert.Fail(exception.ToString());
                }

                if (!Target.OperationCanceled)
                {
                    // The text may say "completed", "failed", both run together, or neither.
                    string message =
                        operationDescription + " was not canceled, but " +
                        (Target.OperationCompleted ? "completed" : "") +
                        (Target.OperationFailed ? "failed" : "");
                    Assert.Fail(message);
                }

                TimeSpan timeToCancel = end - start;
                // Cancellation must take effect within 2000 ms, measured from the cancel request
                // until WaitUntilOperationDone returns.
                Assert.Less(timeToCancel.TotalMilliseconds, 2000, operationDescription +
                    ": Time between cancel request and return");

                Assert.AreEqual(1, canceledCount, "Number of Canceled events");

                index++;

            }

            ReportEnd();

        }


        /// <summary>
        /// Configure the synchronization object to run the operation in the background.
        /// </summary>
        /// <param name="operation">The operation to run.</param>
        protected void RunInBackground(AsynchronousOperation operation)
        {
            // The default check period is 100 ms.
            RunInBackground(operation, 100);
        }


        /// <summary>
        /// Configure the synchronization object to run the operation in the background.
        /// </summary>
        /// <param name="operation">The operation to run.</param>
        /// <param name="period">Period (ms) between operation done checks.</param>
        protected void RunInBackground(AsynchronousOperation operation, int period)
        {
            _target.Operation = operation;
            _target.StartOperation();
            // This blocks until the operation is done, so the caller sees a synchronous run.
            _target.WaitUntilOperationDone(false, period);
        }


        /// <summary>
        /// Gets the target synchronization object.
        /// </summary>
        /// <value>The target synchronization object.</value>
        protected SynchronizeInvokeStub Target 
        {
            get { return _target; }
        }


        /// <summary>
        /// The target synchronization object.
        /// </summary>
        private SynchronizeInvokeStub _target;

    }

}
