using System.Collections.ObjectModel;
using NUnit.Framework;

namespace GetFeedback.NUnit
{
    /// <summary>
    /// Test canceling <see cref="TimerOperation"/>s, with and without sub-operations.
    /// </summary>
    [TestFixture]
    public class TimerOperationTest : AsynchronousOperationTestBase<TimerOperation>
    {

        /// <summary>
        /// Operations that would run for two seconds or more if they were not canceled.
        /// </summary>
        protected override Collection<AsynchronousOperation> InstancesForCancelTest
        {
            get
            {
                // A new collection is built on every get, so each test cancels operations that
                // have not run before and share no state with another test.
                return new Collection<AsynchronousOperation>
                {
                    new TimerOperation(Target, 1, 100, 20, false),
                    new TimerOperation(Target, 3, 100, 5, false)
                };
            }
        }

    }

}
