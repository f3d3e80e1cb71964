using System;
using NUnit.Framework;
using NUnit.Extensions;

namespace GetFeedback.NUnit
{
    /// <summary>
    /// Test the <see cref="BetterCollection{ItemType}"/> type.
    /// </summary>
    [TestFixture]
    public class BetterCollectionTest : GenericTestFixtureBase<BetterCollection<string>>
    {

        /// <summary>
        /// Perform the test fixture intialization
        /// </summary>
        [SetUp]
        public override void Setup()
        {

            // Create the collection to be tested
            _collection = new BetterCollection<string>();

        }


        /// <summary>
        /// Test the indexer.
        /// </summary>
        [Test]
        public void Indexer()
        {

            ReportStart();
                
            // Add some items and check the array
            Assert.AreEqual(0, _collection.Count);
            // Count starts at zero because Setup builds a new collection before each test, so no
            // items carry over from other tests.
            _collection.Add("one");
            Assert.AreEqual(1, _collection.Count);
            Assert.AreEqual("one", _collection[0]);
            _collection.Add("two");
            Assert.AreEqual(2, _collection.Count);
            Assert.AreEqual("one", _collection[0]);
            Assert.AreEqual("two", _collection[1]);

            // Set some items and check the array
            _collection[0] = "1";
            _collection[1] = "2";
            Assert.AreEqual("1", _collection[0]);
            Assert.AreEqual("2", _collection[1]);

                ReportEnd();

        }


        /// <summary>
        /// Test the response to getting an item with an index that is ouside the 
        /// bounds of the current list.
        /// </summary>
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        [Test]
        public void GetIndexTooLow()
        {
            ReportStart();
            try
            {
                // Get the item with an index lower than the bounds of the collection
                _collection.Add("one");
                // The getter must throw before AreEqual runs; the assertion only gives the result
                // somewhere to go.
                Assert.AreEqual("hello", _collection[-1]);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Check the exception message and rethrow
                string message = 
                    "The index must be between 0 and 0. Supplied index was -1.";
                // Contains is used rather than AreEqual because ArgumentOutOfRangeException adds
                // the parameter name to its Message after the supplied text. With one item the
                // valid range is 0 to Count - 1, which is 0 to 0.
                StringAssert.Contains(message, ex.Message);
                ReportEnd();
                // The rethrow lets ExpectedException see the exception; swallowing it would fail
                // the test. ReportEnd comes first because nothing after the throw runs.
                throw;
            }
        }


        /// <summary>
        /// Test the response to getting an item with an index that is ouside the 
        /// bounds of the current list
        /// </summary>
        [Test]
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        public void GetIndexTooHigh()
        {
            ReportStart();
            try
            {
                // Get the item with an index greater than the bounds of the collection
                _collection.Add("one");
                // Index 1 equals Count, the first index past the end of a one-item collection.
                Assert.AreEqual("hello", _collection[1]);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Check the exception message and rethrow
                string message = 
                    "The index must be between 0 and 0. Supplied index was 1.";
                StringAssert.Contains(message, ex.Message);
                ReportEnd();
                throw;
            }
        }


        /// <summary>
        /// Test the response to getting an item with an index from an empty collection
        /// </summary>
        [Test]
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        public void GetEmptyCollection()
        {
            ReportStart();
            try
            {
                // Get the item with an index from an empty collection
                Assert.AreEqual("hello", _collection[12]);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Check the exception message and rethrow
                string message =  "Attempt to access element number 12 of a " +
                    "collection which contains no elements.";
                // An empty collection reports a different message from the range one, naming the
                // requested index instead of bounds.
                StringAssert.Contains(message, ex.Message);
                ReportEnd();
                throw;
            }
        }


        /// <summary>
        /// Test the response to setting an item with an index that is ouside the 
        /// bounds of the current list.
        /// </summary>
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        [Test]
        public void SetIndexTooLow()
        {
            ReportStart();
            try
            {
                // Set the item with an index that is lower than the bounds of the collection
                _collection.Add("one");
                // The setter checks bounds like the getter and gives the same message for the same
                // index.
                _collection[-1] = "hello";
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Check the exception message and rethrow
                string message = "The index must be between 0 and 0. Supplied index was -1.";
                StringAssert.Contains(message, ex.Message);
                ReportEnd();
                throw;
            }
        }


        /// <summary>
        /// Test the response to setting an item with an index that is above the 
        /// bounds of the current list
        /// </summary>
        [Test]
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        public void SetIndexTooHigh()
        {
            ReportStart();
            try
            {
                // Set the item with an index that is higher than the bounds of the collection
                _collection.Add("one");
                _collection[1] = "hello";
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Check the exception message and rethrow
                string message = "The index must be between 0 and 0. Supplied index was 1.";
                StringAssert.Contains(message, ex.Message);
                ReportEnd();
                throw;
            }
        }


        /// <summary>
        /// Test the response to setting an item with an index that is ouside the 
        /// bounds of the current list
        /// </summary>
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        [Test]
        public void SetEmptyCollection()
        {
            ReportStart();
            try
            {
                // Set the item with an index that is outside the bounds of
                // an empty collection
                _collection[12] = "hello";
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Check the exception message and rethrow
                string message =  "Attempt to access element number 12 of a " +
                    "collection which contains no elements.";
                // Setting into an empty collection gives the same message as reading from one.
                StringAssert.Contains(message, ex.Message);
                ReportEnd();
                throw;
            }
        }


        /// <summary>
        /// The collection to be tested.
        /// </summary>
        private BetterCollection<string> _collection;

    }

}
