using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

using NUnit.Framework;
using NUnit.Extensions;

namespace GetFeedback.NUnit
{
    /// <summary>
    /// Test the <see cref="AsynchronousOperation"/> type.
    /// </summary>
    [TestFixture]
    public class AsynchronousOperationTest : GenericTestFixtureBase<AsynchronousOperation>
    {

        /// <summary>
        /// Test the facilities for running an operation to completion.
        /// </summary>
        [Test]
        public void RunToCompletion()
        {
            
            // Each test builds its own stub and operation and disposes the stub at the end, so no
            // state carries over between tests.
            ReportStart();

            // Create an instance of an operation that we know takes a long time. 
            // The clients have several choices in how they do this, because the 
            // conditions of the operation are under their control. Two obvious ways
            //   1) have a delay loop in the operation: for (int i = 0; i < 1000000. i++) {};
            //   2) have the operation sleep for a known period of time: Thread.Sleep(500);
            // Neither of these are particularly desirably:
            //   1) depends on the speed of the processor, so won't be very portable 
            //   2) we are just killing time (wasting our lives!) 
            // One solution is to allow a callback, so the operation will wait for an 
            // instruction that it should continue, or cancel itself.

            StringBuilder message = new StringBuilder();
            bool passed;
            OperationState[] expectedStates;

            // Create an instance of a generic Control class that implements ISynchronizedInvoke
            // and set the test operation as the current operation.
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();

            // Create the test operation.
            NudgeMeOperation operation = new NudgeMeOperation(target, 2, 2);
            // Assign the operation before StartAndWaitUntilHeld, which starts whatever operation
            // the stub currently holds.
            target.Operation = operation;
            
            // Start the operation and wait until it is in the first held loop
            StartAndWaitUntilHeld(target, operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me")};
            // This overload checks the whole chain: the depth must equal the array length, and
            // then each level is compared in order, with the top-level operation at index 0.
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Start the sub-operation and wait until it is in the first held loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me"), 
                                                   new OperationState(1, 2, "Sub operation")};
            // Two entries: the sub-operation is now reachable through SubOperation, so the chain
            // depth is 2.
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Let the sub-operation complete
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me"), 
                                                   new OperationState(2, 2, "Sub operation")};
            // The sub-operation reports 2 of 2 but is still attached, so the depth is still 2 at
            // this point.
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Let the operation complete another loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me")};
            // The sub-operation has gone, so the depth drops back to 1 while the parent is still
            // at progress 1.
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Let the operation move on to its second loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(2, 2, "Nudge me")};
            // The parent loop count advances only here, on the nudge after the sub-operation has
            // detached.
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Start the sub-operation and wait until it is in the first held loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(2, 2, "Nudge me"), 
                                                   new OperationState(1, 2, "Sub operation")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Let the sub-operation complete
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(2, 2, "Nudge me"), 
                                                   new OperationState(2, 2, "Sub operation")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Let the operation complete another loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(2, 2, "Nudge me")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Complete the operation 
            Nudge(operation);
            
            // Check the progress
            expectedStates = new OperationState[] {new OperationState(2, 2, "Nudge me")};
            // The final nudge leaves the reported state unchanged, because Progress already equals
            // Maximum.
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Wait until the operation is over
            target.WaitUntilOperationDone(false);

            // Check the result of the operation
            Assert.IsFalse(target.OperationCanceled, "Operation canceled");
            // Exactly one of the three outcome flags is expected to be set for a finished
            // operation.
            Assert.IsTrue(target.OperationCompleted, "Operation completed");
            Assert.IsFalse(target.OperationFailed, "Operation failed");
            Assert.IsTrue(target.Operation.IsDone, "Operation IsDone");
            
            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Test the capability of an operation to be canceled
        /// </summary>
        [Test]
        public void RunAndCancel()
        {

            ReportStart();

            // Create various data structures and flags used in this test
            StringBuilder message = new StringBuilder();
            bool passed;
            OperationState[] expectedStates;

            // Create an instance of a generic Control class that implements ISynchronizedInvoke
            // and set the test operation as the current operation.
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();

            // Create the test operation.
            NudgeMeOperation operation = new NudgeMeOperation(target, 2, 2);
            target.Operation = operation;

            // Register a Failed handler that will store any exception so we can 
            // check it in the main thread
            Exception ex = null;
            // The handler may run on another thread. The captured local is only read after
            // WaitUntilOperationDone returns.
            operation.Failed += delegate(object sender, ThreadExceptionEventArgs e)
            {
                ex = e.Exception;
            };

            // Register a Canceled handler just to count the number of times it is called
            int canceledCount = 0;
            operation.Canceled += delegate(object sender, EventArgs e)
            {
                // This counts Canceled events only. Nudge adds and removes its own Canceled
                // handler, so this one stays attached for the whole test.
                canceledCount++;
            };

            // Start the operation and wait until it is in the first held loop
            StartAndWaitUntilHeld(target, operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Start and wait until the sub-operation is in the first held loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me"), 
                                                   new OperationState(1, 2, "Sub operation")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Call the Cancel method
            operation.Cancel();

            // Call Nudge to cause the operation to wake up
            Nudge(operation);

            // Wait until the operation is over
            target.WaitUntilOperationDone(false);
            // Rethrow a failure from the operation here, so it surfaces with its own exception
            // rather than only as a wrong outcome flag below.
            if (ex != null)
            {
                throw ex;
            }

            // Check the result of the operation
            Assert.IsTrue(target.OperationCanceled, "Operation canceled");
            // If an operation ignored the cancel request after its sub-operation returned, it
            // would carry on and complete; this hint points at that case.
            string completedMessage = "Operation completed. If the operation starts a sub operation, " +
                "does it check the CancelRequested property on return from the sub operation?";
            Assert.IsFalse(target.OperationCompleted, completedMessage);
            Assert.IsFalse(target.OperationFailed, "Operation failed");
            Assert.IsTrue(target.Operation.IsDone, "Operation IsDone");

            // Check that the Canceled event was raised only once
            Assert.AreEqual(1, canceledCount, "Number of Canceled events");

            // Clean up
            target.Dispose();

            ReportEnd();
        }


        /// <summary>
        /// Test the response of an operation to an exception
        /// </summary>
        [Test]
        public void RunWithException()
        {

            ReportStart();

            // Create various data structures and flags used in this test
            StringBuilder message = new StringBuilder();
            bool passed;
            OperationState[] expectedStates;

            // Create an instance of a generic Control class that implements ISynchronizedInvoke
            // and set the test operation as the current operation.
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();

            // Create the test operation.
            NudgeMeOperation operation = new NudgeMeOperation(target, 2, 2);
            target.Operation = operation;
            
            // Start the operation and wait until it is in the first held loop
            StartAndWaitUntilHeld(target, operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Start the sub-operation and wait until it is in the first held loop
            Nudge(operation);

            // Check the progress
            expectedStates = new OperationState[] {new OperationState(1, 2, "Nudge me"), 
                                                   new OperationState(1, 2, "Sub operation")};
            passed = CheckOperation(operation, expectedStates, message);
            Assert.IsTrue(passed, message.ToString());

            // Cause the sub-operation to throw an exception
            ((NudgeMeSubOperation)operation.SubOperation).ThrowsException = true;
            // ThrowsException must be set before the nudge that wakes the sub-operation, so the
            // throw happens during that step.
            Nudge(operation);

            // Wait until the operation is over
            target.WaitUntilOperationDone(false);

            // Check the result of the operation
            Assert.IsFalse(target.OperationCanceled, "Operation canceled");
            Assert.IsFalse(target.OperationCompleted, "Operation completed");
            Assert.IsTrue(target.OperationFailed, "Operation failed");
            Assert.IsTrue(operation.IsDone, "Operation IsDone");
            
            // The exception raised by the sub-operation is expected to reach the top-level stub as
            // the original DivideByZeroException, not wrapped.
            Assert.AreEqual(typeof(DivideByZeroException), target.OperationException.GetType(), 
                "Operation exception");

            // This is the framework's own message text, so the check assumes English framework
            // resources.
            Assert.AreEqual("Attempted to divide by zero.", target.OperationException.Message, 
                "Operation exception message");

            // Clean up
            target.Dispose();

            ReportEnd();
            
        }


        /// <summary>
        /// Test canceling an operation while the user thread is in <see cref="SynchronizeInvokeStub.WaitUntilOperationDone"/>.
        /// </summary>
        [Test]
        public void CancelOperationAndWait()
        {
            
            ReportStart();

            // Create an instance of a generic Control class that implements ISynchronizedInvoke
            // and set the test operation as the current operation.
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();

            // Create the test operation.
            TimerOperation operation = new TimerOperation(target, 3, 1000, 2, false);
            // A TimerOperation advances on its own, so this test does not need Nudge.
            target.Operation = operation;

            // Register a Failed handler that will store any exception so we can 
            // check it in the main thread
            Exception ex = null;
            operation.Failed += delegate(object sender, ThreadExceptionEventArgs e)
            {
                ex = e.Exception;
            };

            // Register a Canceled handler just to count the number of times it is called
            int canceledCount = 0;
            operation.Canceled += delegate(object sender, EventArgs e)
            {
                canceledCount++;
            };

            // Start the operation and wait a while
            target.StartOperation();
            base.WriteMessage("Sleeping");
            // Give the operation time to get running before cancelling. The cancel must land well
            // inside the two seconds after which the operation cancels itself.
            Thread.Sleep(500);

            // Cancel the operation now (instead of in two seconds when the operation will 
            // cancel itself).
            target.CancelOperationAndWait();

            // Let events drain
            Application.DoEvents();

            // Check the exception
            if (ex != null)
            {
                // Rethrow any failure captured by the Failed handler, so it fails the test with
                // the original exception.
                throw ex;
            }

            // Check the result of the operation
            Assert.IsFalse(target.OperationCompleted, "Completed");
            Assert.IsFalse(target.OperationFailed, "Failed");
            // Cancelling through CancelOperationAndWait must also raise Canceled exactly once.
            Assert.IsTrue(target.OperationCanceled, "Canceled");
            
            // Check that the Canceled event was raised only once
            Assert.AreEqual(1, canceledCount, "Number of Canceled events");

            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Test <see cref="SynchronizeInvokeStub.WaitUntilOperationDone"/>.
        /// </summary>
        [Test]
        public void WaitUntilDone()
        {
            
            ReportStart();

            // Create an instance of a generic Control class that implements ISynchronizedInvoke
            // and set the test operation as the current operation.
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();

            // Create the test operation.
            TimerOperation operation = new TimerOperation(target, 2, 1000, 2, false);
            target.Operation = operation;

            // Start the operation and check the status
            target.StartOperation();
            // StartOperation returns without waiting, so the operation is still running here.
            Assert.IsFalse(target.Operation.IsDone);

            // Wait until the operation is done (two seconds)
            target.WaitUntilOperationDone(true);

            // Let events drain
            Application.DoEvents();

            // Check the result of the operation
            Assert.IsFalse(target.OperationCanceled, "Canceled");
            // The true argument here differs from the false used by the nudge-driven tests.
            Assert.IsTrue(target.OperationCompleted, "Completed");
            Assert.IsFalse(target.OperationFailed, "Failed");
            
            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Test trying to start an operation that is already running
        /// </summary>
        [ExpectedException(typeof(AlreadyRunningException))]
        [Test]
        public void AlreadyRunningException()
        {

            ReportStart();

            // Create an instance of a generic Control class that implements ISynchronizedInvoke
            // and set the test operation as the current operation.
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();

            // Create the test operation.
            NudgeMeOperation operation = new NudgeMeOperation(target, 2, 2);
            target.Operation = operation;

            // Start the operation
            target.StartOperation();
            // Let the first start get under way before the second call.
            Thread.Sleep(100);

            // This should throw an AlreadyRunningException
            try
            {
                // The stub must refuse a second start while the first operation is still running.
                target.StartOperation();
            }
            catch (AlreadyRunningException)
            {

                // Let it run to completion before finishing the test
                while (!operation.IsDone)
                {
                    // Each Nudge blocks until a Nudged or Canceled event arrives, so this loop
                    // moves through every remaining step until IsDone.
                    Nudge(operation);
                }

                // Check the result of the operation
                Assert.IsFalse(target.OperationCanceled, "Canceled");
                Assert.IsTrue(target.OperationCompleted, "Completed");
                Assert.IsFalse(target.OperationFailed, "Failed");

                target.Dispose();

                // Rethrow the Exception so the test passes!
                throw;
 
            }
            finally
            {

                // Clean up
                target.Dispose();

                // This runs on both the exception path and the normal path.
                ReportEnd();
            }
        }


        /// <summary>
        /// Test the response of an operation that tries to start a <c>null</c> sub 
        /// operation.
        /// </summary>
        [Test]
        [SuppressMessage("Microsoft.Usage", "CA2204:LiteralsShouldBeSpelledCorrectly", MessageId="Param")]
        public void NullSubOperation()
        {

            ReportStart();

            // Create a test synchronization object    
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            // This operation passes a null sub-operation when it runs, so it is expected to fail
            // rather than complete.
            StartsNullSubOperation operation = new StartsNullSubOperation(target);
            target.Operation = operation;

            // Start the operation and wait until it is done
            target.StartOperation();
            target.WaitUntilOperationDone(false);

            // Check the result of the operation
            Assert.IsFalse(target.OperationCanceled, "Canceled");
            Assert.IsFalse(target.OperationCompleted, "Completed");
            Assert.IsTrue(target.OperationFailed, "Failed");

            // Check the exception
            Exception ex = target.OperationException;
            Assert.IsInstanceOf(typeof(ArgumentNullException), ex, "Exception");
            // The check pins the parameter name reported by whatever rejects the null
            // sub-operation.
            Assert.AreEqual("subOperation", 
                ((ArgumentNullException)ex).ParamName, "ParamName");

            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Test the <see cref="AsynchronousOperation.Progress"/> property.
        /// </summary>
        [Test]
        public void Progress()
        {

            ReportStart();

            // Create a test synchronization object and then a test operation   
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            // The operation is never started in this test; only its properties are exercised.
            NudgeMeOperation operation = new NudgeMeOperation(target, 0, 0);
            target.Operation = operation;

            // With default Maximum
            operation.Maximum = Int32.MaxValue;
            // Progress must stay within 0..Maximum. Maximum is raised to Int32.MaxValue first so
            // every value tried here is in range.
            TestSimpleInt32Property("Progress", operation, 0, Int32.MaxValue);

            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Test the response of an operation that tries to set the <c>Progress</c> 
        /// too large.
        /// </summary>
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        [Test]
        public void ProgressTooLarge()
        {
 
            ReportStart();

            // Create a test synchronization object and then a test operation   
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            NudgeMeOperation operation = new NudgeMeOperation(target, 0, 0);
            target.Operation = operation;

            try
            {
                // Progress is set to 0 first, so that lowering Maximum to 1 on the next line does
                // not itself break the Maximum >= Progress rule.
                target.Operation.Progress = 0;
                target.Operation.Maximum = 1;
                // A value of 2 exceeds the Maximum of 1 and must throw.
                target.Operation.Progress = 2;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                string message =
                    "Value of 2 is not valid for the Progress property of the operation " +
                    "'Nudge me'. The value must be between 0 and 1 (the value of the " +
                    "Maximum property).";
                // Use Contains rather than equality, because ArgumentOutOfRangeException.Message
                // also carries the parameter name after the text.
                StringAssert.Contains(message, ex.Message);
                // Rethrow so that the ExpectedException attribute sees the exception.
                throw;
            }
            finally
            {
                target.Dispose();
                ReportEnd();
            }
            
        }


        /// <summary>
        /// Test the <see cref="AsynchronousOperation.Maximum"/> property.
        /// </summary>
        [Test]
        public void Maximum()
        {

            ReportStart();

            // Create a test synchronization object and then a test operation   
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            NudgeMeOperation operation = new NudgeMeOperation(target, 0, 0);
            target.Operation = operation;

            // Progress 0 lets Maximum go as low as 0 without breaking Maximum >= Progress.
            operation.Progress = 0;
            TestSimpleInt32Property("Maximum", operation, 0, Int32.MaxValue);

            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Test the response of an operation that tries to set the <c>Maximum</c> 
        /// too small.
        /// </summary>
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        [Test]
        public void MaximumTooSmall()
        {

            ReportStart();

            // Create a test synchronization object and then a test operation   
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            NudgeMeOperation operation = new NudgeMeOperation(target, 0, 0);
            target.Operation = operation;

            try
            {
                // Maximum is raised first so that Progress 2 is accepted. Lowering Maximum to 1
                // below Progress then has to throw.
                operation.Maximum = 10;
                operation.Progress = 2;
                operation.Maximum = 1;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                string message =
                    "Value of 1 is not valid for the Maximum property of the operation " +
                    "'Nudge me'. The value must be greater than or equal to 2 (the value of " +
                    "the Progress property).";
                StringAssert.Contains(message, ex.Message);
                throw;
            }
            finally
            {
                target.Dispose();
                ReportEnd();
            }

        }


        /// <summary>
        /// Test the <see cref="AsynchronousOperation.Narrative"/> property.
        /// </summary>
        [Test]
        public void Narrative()
        {

            ReportStart();

            // Create a test synchronization object and then a test operation   
            SynchronizeInvokeStub target = new SynchronizeInvokeStub();
            NudgeMeOperation operation = new NudgeMeOperation(target, 0, 0);
            target.Operation = operation;

            // Check the default narrative
            Assert.AreEqual("Nudge me", operation.Narrative, "Narrative");
            // The default narrative is checked before TestSimpleStringProperty changes the value.
            TestSimpleStringProperty("Narrative", operation);

            // Clean up
            target.Dispose();

            ReportEnd();

        }


        /// <summary>
        /// Start an operation and do not return until it has reported the first 
        /// <see cref="NudgeMeOperation.Held"/> event.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="target"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="operation"/> is <c>null</c>.</exception>
        public void StartAndWaitUntilHeld(SynchronizeInvokeStub target, 
            NudgeMeOperation operation)
        {

            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            bool held = false;
            EventHandler onHeld = delegate
            {
                WriteMessage("Held event handled");
                held = true;
            };
            // Subscribe before starting, otherwise Held could be raised before the handler is
            // attached and the loop below would never see it.
            operation.Held += onHeld;

            target.StartOperation();
            while (!held)
            {
                WriteMessage("Waiting for operation to start");
                // DoEvents lets work posted to this thread's message queue run, so a handler
                // dispatched back here can set held. The sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(100);
            }
            // Unsubscribe so that later Held events do not keep invoking this closure.
            operation.Held -= onHeld;

        }


        /// <summary>
        /// Call <see cref="NudgeMeOperation.Nudge"/> and wait until the next 
        /// <see cref="NudgeMeOperation.Nudged"/> or <see cref="AsynchronousOperation.Canceled"/> event.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="operation"/> is <c>null</c>.</exception>
        public void Nudge(NudgeMeOperation operation)
        {

            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            bool nudged = false;
            EventHandler onNudged = delegate
            {
                WriteMessage("Nudged event handled");
                nudged = true;
            };
            // Both handlers are attached before Nudge is called, so an event raised straight away
            // is not missed.
            operation.Nudged += onNudged;

            bool canceled = false;
            EventHandler onCanceled = delegate
            {
                WriteMessage("Canceled event handled");
                canceled = true;
            };
            // Canceled also ends the wait: after Cancel, the nudge that wakes the operation leads
            // to cancellation instead of a Nudged event.
            operation.Canceled += onCanceled;
            
            WriteMessage("Calling Nudge on " + operation.ToString());
            operation.Nudge();
            
            while (!nudged && !canceled)
            {
                WriteMessage("Waiting for Nudged or Canceled event");
                Application.DoEvents();
                Thread.Sleep(100);
            }
            // This method is called many times on the same operation, so both handlers are removed
            // to keep them from piling up across calls.
            operation.Nudged -= onNudged;
            operation.Canceled -= onCanceled;

        }


        /// <summary>
        /// Check the current state of an operation chain.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="expectedOperationState">The expected state of the operation chain.</param>
        /// <param name="checkSubOperations">Flag indicating whether to check all sub-operations.</param>
        /// <param name="errorMessage">Error messages explaining test failures.</param>
        /// <returns><c>true</c> if operation chain is in expected state, otherwise <c>false</c>.</returns>
        public bool CheckOperation(AsynchronousOperation operation, OperationState[] expectedOperationState, 
            bool checkSubOperations, StringBuilder errorMessage)
        {

            WriteMessage("CheckOperation " + operation.ToString());

            bool passed = true;

            // Check the process depth if required
            Collection<AsynchronousOperation> operations;
            // The depth is checked only when sub-operations are checked. Otherwise only the
            // top-level operation is compared, against element 0.
            if (checkSubOperations)
            {
                passed = CheckProcessDepth(operation, expectedOperationState.Length, out operations, 
                    errorMessage);
                // Stop here if the depth is wrong, since the loop below follows SubOperation once
                // per expected entry and could reach null.
                if (!passed) 
                {
                    WriteMessage("CheckOperation returning " + passed);
                    return passed;
                }
            }

            AsynchronousOperation op = operation;
            // With checkSubOperations false, expectedOperationState still needs at least one
            // element.
            int loop = checkSubOperations ? expectedOperationState.Length : 1;
            for (int i = 0; i < loop; i++)
            {

                if (op.Progress != expectedOperationState[i].Progress)
                {
                    errorMessage.AppendLine(
                        "Expected Progress " + expectedOperationState[i].Progress +
                        " but was " + op.Progress + " at process depth " + i);
                    passed = false;
                }

                if (op.Maximum != expectedOperationState[i].Maximum)
                {
                errorMessage.AppendLine(
                        "Expected Maximum " + expectedOperationState[i].Maximum +
                        " but was " + op.Maximum + " at process depth " + i);
                    passed = false;
                }

                if (op.Narrative != expectedOperationState[i].Narrative)
                {
                errorMessage.AppendLine(
                        "Expected Narrative " + expectedOperationState[i].Narrative +
                        " but was " + op.Narrative + " at process depth " + i);
                    passed = false;
                }

                // After the last level op may be null. The loop ends first because the depth was
                // already found to match.
                op = op.SubOperation;

            }

            WriteMessage("CheckOperation returning " + passed);

            return passed;

        }


        /// <summary>
        /// Check the current state of an operation chain for all levels or processing.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="expectedOperationState">The expected state of the operation chain.</param>
        /// <param name="errorMessage">Error messages explaining test failures.</param>
        /// <returns><c>true</c> if operation chain is in expected state, otherwise <c>false</c>.</returns>
        private bool CheckOperation(AsynchronousOperation operation, 
            OperationState[] expectedOperationState, StringBuilder errorMessage)
        {

            // Callers of this overload always get the depth check.
            return CheckOperation(operation, expectedOperationState, true, errorMessage);

        }


        /// <summary>
        /// Check the depth of an operation chain.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="expectedProcessDepth">The expected depth.</param>
        /// <param name="operations">List of all operations in the chain.</param>
        /// <param name="errorMessage">Error messages explaining test failures.</param>
        /// <returns><c>true</c> if operation chain is the expected depth, otherwise <c>false</c>.</returns>
        private bool CheckProcessDepth(AsynchronousOperation operation, int expectedProcessDepth, 
            out Collection<AsynchronousOperation> operations, StringBuilder errorMessage)
        {
            
            WriteMessage("CheckProcessDepth " + operation.ToString());

            bool passed = true;
            int processDepth = 0;

            // Create the return value here just to keep the compiler quiet, we'll store the
            // data in there later
            operations = new Collection<AsynchronousOperation>();

            // Count the levels by following SubOperation until it is null.
            for (AsynchronousOperation op = operation; op != null; op = op.SubOperation)
            {
                // Every level is written to errorMessage even when the depth matches. The tests
                // reuse one builder without clearing it, so a failure message also holds dumps
                // from earlier checks.
                errorMessage.AppendLine(op.ToString(false));
                operations.Add(op);
                processDepth++;
            }

            if (processDepth != expectedProcessDepth)
            {
                // Insert at the front so the depth mismatch heads the message, ahead of the chain
                // dump.
                errorMessage.Insert(0, "Expected process depth " + expectedProcessDepth +
                    " but was " + processDepth + Environment.NewLine);
                passed = false;
            }

            WriteMessage("CheckProcessDepth returning " + passed);
            
            return passed;

        }

    }

}
