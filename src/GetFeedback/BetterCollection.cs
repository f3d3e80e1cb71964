using System;
using System.Collections.ObjectModel;

namespace GetFeedback
{
    /// <summary>
    /// A <see cref="Collection{ItemType}"/> whose indexer says what was wrong with an index
    /// that is out of range.
    /// </summary>
    /// <typeparam name="ItemType">The type of the items.</typeparam>
    public class BetterCollection<ItemType> : Collection<ItemType>
    {

        /// <summary>
        /// Gets or sets the item at <paramref name="index"/>.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is not the index
        /// of an item.</exception>
        public new ItemType this[int index]
        {
            // This indexer hides the base one rather than overriding it, so access through a
            // Collection or IList reference skips these checks.
            get
            {
                CheckIndex(index);
                return base[index];
            }
            set
            {
                CheckIndex(index);
                base[index] = value;
            }
        }


        /// <summary>
        /// Throw when <paramref name="index"/> is not the index of an item.
        /// </summary>
        private void CheckIndex(int index)
        {
            // Checked on its own because the range message would read "between 0 and -1" for an
            // empty collection.
            if (Count == 0)
            {
                string message = "Attempt to access element number " + index +
                    " of a collection which contains no elements.";
                throw new ArgumentOutOfRangeException("index", message);
            }

            if (index < 0 || index >= Count)
            {
                // With 3 items and index 3 this says "between 0 and 2. Supplied index was 3."
                string message = "The index must be between 0 and " + (Count - 1) +
                    ". Supplied index was " + index + ".";
                throw new ArgumentOutOfRangeException("index", message);
            }
        }

    }

}
