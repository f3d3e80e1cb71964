using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace GetFeedback
{
    /// <summary>
    /// An operation that runs <see cref="DoWork"/> away from its caller and reports its
    /// progress and outcome through an <see cref="ISynchronizeInvoke"/> target.
    /// </summary>
    public abstract class AsynchronousOperation
    {

        /// <summary>
        /// Create an operation that reports through <paramref name="target"/>.
        /// </summary>
        /// <param name="target">The object through which events are raised.</param>
        /// <param name="narrative">A description of the operation.</param>
        protected AsynchronousOperation(ISynchronizeInvoke target, string narrative)
        {
            _target = target;
            _narrative = narrative;
        }


        #region events

        /// <summary>
        /// Raised when <see cref="DoWork"/> returns without having acknowledged a cancel.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Raised when <see cref="DoWork"/> returns having acknowledged a cancel.
        /// </summary>
        public event EventHandler Canceled;

        /// <summary>
        /// Raised when <see cref="DoWork"/> throws, carrying the exception.
        /// </summary>
        public event ThreadExceptionEventHandler Failed;

        #endregion


        #region operation api

        /// <summary>
        /// Run <see cref="DoWork"/> on a background thread and return at once.
        /// </summary>
        /// <exception cref="AlreadyRunningException">The operation is running.</exception>
        public void Start()
        {
            // BeginRun comes before the thread is made, so AlreadyRunningException reaches the
            // caller and IsDone is false by the time Start returns.
            BeginRun();
            Thread thread = new Thread(Run);
            // A background thread does not keep the process alive if the operation is still
            // running at exit.
            thread.IsBackground = true;
            thread.Start();
        }


        /// <summary>
        /// Request a cancel of this operation and of the sub-operation that is running.
        /// </summary>
        public void Cancel()
        {
            // Only a request: DoWork decides when to stop, and the outcome is Canceled only if it
            // calls AcknowledgeCancel. BeginRun clears this flag, so a cancel made before Start is
            // lost.
            _cancelRequested = true;
            // Read once into a local because the worker may set the field to null between the
            // check and the call.
            AsynchronousOperation subOperation = _subOperation;
            if (subOperation != null)
            {
                subOperation.Cancel();
            }
        }


        /// <summary>
        /// Request a cancel and block until the operation is done.
        /// </summary>
        public void CancelAndWait()
        {
            Cancel();
            WaitUntilDone();
        }


        /// <summary>
        /// Block until the operation is done.
        /// </summary>
        public void WaitUntilDone()
        {
            lock (_lock)
            {
                // The loop guards against waking while still running. If the operation never
                // started, this returns at once.
                while (_isRunning)
                {
                    Monitor.Wait(_lock);
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether the operation has ended.
        /// </summary>
        public bool IsDone
        {
            // False before the first run and while running. True once Run has ended, even if the
            // outcome event has not yet been handled on the target's thread.
            get { return _isDone; }
        }


        /// <summary>
        /// Gets the sub-operation that is running, or <c>null</c>.
        /// </summary>
        public AsynchronousOperation SubOperation
        {
            get { return _subOperation; }
        }


        /// <summary>
        /// Gets or sets the progress, between 0 and <see cref="Maximum"/>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is outside that range.</exception>
        public int Progress
        {
            get { return _progress; }
            set
            {
                // Maximum starts at 0, so it must be raised before Progress can go above 0.
                if (value < 0 || value > _maximum)
                {
                    string message = "Value of " + value + " is not valid for the Progress property of " +
                        "the operation '" + _narrative + "'. The value must be between 0 and " + _maximum +
                        " (the value of the Maximum property).";
                    throw new ArgumentOutOfRangeException("value", message);
                }
                _progress = value;
            }
        }


        /// <summary>
        /// Gets or sets the maximum progress, which is never below <see cref="Progress"/>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is below <see cref="Progress"/>.</exception>
        public int Maximum
        {
            get { return _maximum; }
            set
            {
                // With Progress at 7, Maximum can be lowered to 7 but not to 6.
                if (value < _progress)
                {
                    string message = "Value of " + value + " is not valid for the Maximum property of " +
                        "the operation '" + _narrative + "'. The value must be greater than or equal to " +
                        _progress + " (the value of the Progress property).";
                    throw new ArgumentOutOfRangeException("value", message);
                }
                _maximum = value;
            }
        }


        /// <summary>
        /// Gets or sets the description of the operation.
        /// </summary>
        public string Narrative
        {
            get { return _narrative; }
            set { _narrative = value; }
        }


        /// <summary>
        /// Describe the operation and the chain of sub-operations that it is running.
        /// </summary>
        public override string ToString()
        {
            return ToString(true);
        }


        /// <summary>
        /// Describe the operation: its narrative and progress.
        /// </summary>
        /// <param name="includeSubOperations">Whether to describe the running sub-operations too.</param>
        public string ToString(bool includeSubOperations)
        {
            string description = _narrative + " " + _progress + " of " + _maximum;
            AsynchronousOperation subOperation = _subOperation;
            if (includeSubOperations && subOperation != null)
            {
                // Recursive, so a chain reads as "Copy 3 of 10 > File 1 of 2 > ..." down to the
                // innermost running sub-operation.
                description += " > " + subOperation.ToString(true);
            }
            return description;
        }

        #endregion


        #region task implementation

        /// <summary>
        /// The work of the operation. It should check <see cref="CancelRequested"/> and answer
        /// a cancel with <see cref="AcknowledgeCancel"/>.
        /// </summary>
        protected abstract void DoWork();


        /// <summary>
        /// Gets the object through which events are raised.
        /// </summary>
        protected ISynchronizeInvoke Target
        {
            get { return _target; }
        }


        /// <summary>
        /// Gets a value indicating whether a cancel has been requested.
        /// </summary>
        protected bool CancelRequested
        {
            get { return _cancelRequested; }
        }


        /// <summary>
        /// Called by <see cref="DoWork"/> when it returns early because of a cancel.
        /// </summary>
        protected void AcknowledgeCancel()
        {
            _cancelAcknowledged = true;
        }


        /// <summary>
        /// Run a sub-operation on the calling thread and return when it has ended.
        /// </summary>
        /// <param name="subOperation">The sub-operation.</param>
        /// <exception cref="ArgumentNullException"><paramref name="subOperation"/> is <c>null</c>.</exception>
        /// <exception cref="Exception">The exception with which the sub-operation failed.</exception>
        protected void StartSubOperation(AsynchronousOperation subOperation)
        {
            if (subOperation == null)
            {
                throw new ArgumentNullException("subOperation");
            }

            // BeginRun comes first, so a sub-operation that is already running throws before it
            // becomes this one's sub-operation.
            subOperation.BeginRun();
            _subOperation = subOperation;
            // Checked after the field is set. A cancel that came earlier is passed on here, and
            // one that comes later reaches the sub-operation through Cancel.
            if (_cancelRequested)
            {
                subOperation.Cancel();
            }

            try
            {
                // Runs on this thread; its events are still raised through its own target.
                subOperation.Run();
            }
            finally
            {
                // Cleared even if Run throws, so Cancel and ToString never reach a sub-operation
                // that has ended.
                _subOperation = null;
            }

            // A sub-operation that was canceled does not throw, so the caller has to check
            // CancelRequested itself.
            if (subOperation._exception != null)
            {
                // Rethrown with its original stack trace, so it fails this operation's DoWork in
                // turn.
                ExceptionDispatchInfo.Capture(subOperation._exception).Throw();
            }
        }


        /// <summary>
        /// Raise an event through the target, with this operation as sender.
        /// </summary>
        /// <param name="handler">The event; nothing happens when it is <c>null</c>.</param>
        protected void FireAsync(EventHandler handler)
        {
            FireAsync(handler, EventArgs.Empty);
        }


        /// <summary>
        /// Raise an event through the target, with this operation as sender.
        /// </summary>
        /// <param name="handler">The event; nothing happens when it is <c>null</c>.</param>
        /// <param name="e">The event arguments.</param>
        protected void FireAsync(EventHandler handler, EventArgs e)
        {
            RaiseThroughTarget(handler, e);
        }

        #endregion


        #region implementation

        /// <summary>
        /// Put the operation into the running state.
        /// </summary>
        private void BeginRun()
        {
            lock (_lock)
            {
                // The check and the set happen under one lock, so two callers of Start cannot both
                // pass.
                if (_isRunning)
                {
                    throw new AlreadyRunningException(this);
                }
                _isRunning = true;
                // Reset so a finished operation can run again with a fresh outcome.
                _isDone = false;
                _cancelRequested = false;
                _cancelAcknowledged = false;
                _exception = null;
            }
        }


        /// <summary>
        /// Run <see cref="DoWork"/>, raise the one event that tells its outcome and end the
        /// running state.
        /// </summary>
        private void Run()
        {
            try
            {
                try
                {
                    DoWork();
                }
                catch (Exception ex)
                {
                    _exception = ex;
                }

                // Exactly one event is raised, and a failure wins over an acknowledged cancel.
                if (_exception != null)
                {
                    RaiseThroughTarget(Failed, new ThreadExceptionEventArgs(_exception));
                }
                else if (_cancelAcknowledged)
                {
                    RaiseThroughTarget(Canceled, EventArgs.Empty);
                }
                else
                {
                    RaiseThroughTarget(Completed, EventArgs.Empty);
                }
            }
            finally
            {
                // In finally so waiters are woken and the operation can start again even if
                // raising an event throws.
                lock (_lock)
                {
                    _isRunning = false;
                    _isDone = true;
                    Monitor.PulseAll(_lock);
                }
            }
        }


        /// <summary>
        /// Raise an event through the target, with this operation as sender.
        /// </summary>
        private void RaiseThroughTarget(Delegate handler, EventArgs e)
        {
            if (handler != null)
            {
                // BeginInvoke returns without waiting, so handlers run later on the target's
                // thread, possibly after IsDone is already true.
                _target.BeginInvoke(handler, new object[] { this, e });
            }
        }


        private readonly object _lock = new object();
        private readonly ISynchronizeInvoke _target;
        private string _narrative;
        private int _progress;
        private int _maximum;
        private volatile AsynchronousOperation _subOperation;
        private volatile bool _isRunning;
        private volatile bool _isDone;
        private volatile bool _cancelRequested;
        private volatile bool _cancelAcknowledged;
        private Exception _exception;

        #endregion

    }

}
