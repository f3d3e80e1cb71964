using System;

namespace GetFeedback
{
    /// <summary>
    /// Thrown when an <see cref="AsynchronousOperation"/> is started while it is running.
    /// </summary>
    public class AlreadyRunningException : Exception
    {

        /// <summary>
        /// Create the exception for an operation that is running.
        /// </summary>
        /// <param name="operation">The operation.</param>
        public AlreadyRunningException(AsynchronousOperation operation)
            : base("AsynchronousOperation " + operation.ToString(false) + " is already running")
        {
        }

    }

}
