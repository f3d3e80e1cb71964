using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace GetFeedback
{
    /// <summary>
    /// Stands in for the control that owns an operation in a program. Delegates given to it run
    /// on the thread that created it, when that thread handles its Windows Forms messages
    /// (<see cref="Application.DoEvents"/>, or while it waits in <see cref="WaitUntilOperationDone(bool, int)"/>).
    /// It starts an operation and records how the operation ended.
    /// </summary>
    public class SynchronizeInvokeStub : ISynchronizeInvoke, IDisposable
    {

        /// <summary>
        /// Create the stub on the thread that is to run the delegates.
        /// </summary>
        public SynchronizeInvokeStub()
        {
            _control = new Control();
            // Creating the handle binds the control to this thread, and BeginInvoke throws until a
            // handle exists.
            _control.CreateControl();
        }


        #region ISynchronizeInvoke

        /// <summary>
        /// Gets a value indicating whether the caller is on another thread than the stub's.
        /// </summary>
        public bool InvokeRequired
        {
            get { return _control.InvokeRequired; }
        }


        /// <summary>
        /// Run a delegate on the stub's thread, without waiting for it.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return _control.BeginInvoke(method, args);
        }


        /// <summary>
        /// Wait for a delegate given to <see cref="BeginInvoke"/> and return its result.
        /// </summary>
        public object EndInvoke(IAsyncResult result)
        {
            return _control.EndInvoke(result);
        }


        /// <summary>
        /// Run a delegate on the stub's thread and return its result.
        /// </summary>
        public object Invoke(Delegate method, object[] args)
        {
            return _control.Invoke(method, args);
        }

        #endregion


        #region operation

        /// <summary>
        /// Gets or sets the operation that the stub runs.
        /// </summary>
        public AsynchronousOperation Operation
        {
            get { return _operation; }
            set { _operation = value; }
        }


        /// <summary>
        /// Gets a value indicating whether the operation raised <see cref="AsynchronousOperation.Completed"/>.
        /// </summary>
        public bool OperationCompleted
        {
            get { return _operationCompleted; }
        }


        /// <summary>
        /// Gets a value indicating whether the operation raised <see cref="AsynchronousOperation.Canceled"/>.
        /// </summary>
        public bool OperationCanceled
        {
            get { return _operationCanceled; }
        }


        /// <summary>
        /// Gets a value indicating whether the operation raised <see cref="AsynchronousOperation.Failed"/>.
        /// </summary>
        public bool OperationFailed
        {
            get { return _operationFailed; }
        }


        /// <summary>
        /// Gets the exception with which the operation failed.
        /// </summary>
        public Exception OperationException
        {
            get { return _operationException; }
        }


        /// <summary>
        /// Listen to the outcome of the operation and start it.
        /// </summary>
        /// <exception cref="AlreadyRunningException">The operation is running.</exception>
        public void StartOperation()
        {
            // Cleared before the operation starts, so an outcome recorded by this run is never
            // wiped by the reset.
            _operationCompleted = false;
            _operationCanceled = false;
            _operationFailed = false;
            _operationException = null;

            // Removing first keeps a single handler per event when the same operation is started
            // again. Removing one that is not there does nothing.
            _operation.Completed -= OnOperationCompleted;
            _operation.Canceled -= OnOperationCanceled;
            _operation.Failed -= OnOperationFailed;
            _operation.Completed += OnOperationCompleted;
            _operation.Canceled += OnOperationCanceled;
            _operation.Failed += OnOperationFailed;

            _operation.Start();
        }


        /// <summary>
        /// Request a cancel of the operation and return.
        /// </summary>
        public void CancelOperation()
        {
            _operation.Cancel();
        }


        /// <summary>
        /// Cancel the operation and return once it is done and its outcome is recorded.
        /// </summary>
        public void CancelOperationAndWait()
        {
            _operation.CancelAndWait();
            // CancelAndWait returns once the run has ended, but the outcome event has only been
            // posted. This wait pumps messages so the handler records it.
            WaitUntilOperationDone(false);
        }


        /// <summary>
        /// Return once the operation is done and its outcome is recorded, checking every 100 ms.
        /// </summary>
        /// <param name="block">Whether to wait in <see cref="AsynchronousOperation.WaitUntilDone"/>.</param>
        public void WaitUntilOperationDone(bool block)
        {
            WaitUntilOperationDone(block, 100);
        }


        /// <summary>
        /// Return once the operation is done and its outcome is recorded.
        /// </summary>
        /// <param name="block">Whether to wait in <see cref="AsynchronousOperation.WaitUntilDone"/>;
        /// otherwise the stub checks every <paramref name="period"/>.</param>
        /// <param name="period">Period (ms) between checks.</param>
        public void WaitUntilOperationDone(bool block, int period)
        {
            if (block)
            {
                // Blocks without pumping messages. This works because the worker posts its events
                // with BeginInvoke and never waits for them.
                _operation.WaitUntilDone();
            }

            // Pumps once before the loop so an outcome that was already posted is recorded without
            // a sleep.
            Application.DoEvents();
            // Needs both the end of the run and a recorded outcome. The operation must have been
            // started, or IsDone stays false and this never returns.
            while (!_operation.IsDone || !(_operationCompleted || _operationCanceled || _operationFailed))
            {
                Thread.Sleep(period);
                Application.DoEvents();
            }
        }

        #endregion


        /// <summary>
        /// Cancel the operation if it is running, then release the stub.
        /// </summary>
        public void Dispose()
        {
            if (_operation != null && !_operation.IsDone)
            {
                // Waits for the run to end so its last event is posted before the control is
                // disposed.
                _operation.CancelAndWait();
            }
            _control.Dispose();
        }


        #region implementation

        private void OnOperationCompleted(object sender, EventArgs e)
        {
            // Handlers run on the stub's thread, where the flags are also read, so they need no
            // lock.
            _operationCompleted = true;
        }


        private void OnOperationCanceled(object sender, EventArgs e)
        {
            _operationCanceled = true;
        }


        private void OnOperationFailed(object sender, ThreadExceptionEventArgs e)
        {
            _operationException = e.Exception;
            _operationFailed = true;
        }


        private readonly Control _control;
        private AsynchronousOperation _operation;
        private bool _operationCompleted;
        private bool _operationCanceled;
        private bool _operationFailed;
        private Exception _operationException;

        #endregion

    }

}
