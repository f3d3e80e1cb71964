using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using NUnit.Extensions;
using NUnit.Framework;

namespace NUnit.Extensions
{
    /// <summary>
    /// Provides assertions suitable for comparing System.Drawing.Bitmaps.
    /// </summary>
    public static class BitmapAssert
    {
        #region Methods (4)

        /// <summary>
        /// Assert that two bitmaps with identical pixel data.
        /// </summary>
        public static void AreEqual(Bitmap expected, Bitmap actual)
        {
            // A tolerance of 0 means every red, green and blue value must match exactly.
            AreEqual(expected, actual, 0, String.Empty);
        }

        /// <summary>
        /// Assert that two bitmaps have the same size and pixels whose red,
        /// green and blue values are with a certain tolerance.
        /// </summary>
        public static void AreEqual(Bitmap expected, Bitmap actual, int tolerance)
        {
            AreEqual(expected, actual, tolerance, String.Empty);
        }

        /// <summary>
        /// Assert that two bitmaps with identical pixel data. On failure, information about the assert
        /// will be appended to the message.
        /// </summary>
        public static void AreEqual(Bitmap expected, Bitmap actual, string info)
        {
            // The info text is appended to any failure message, with the same exact-match rule.
            AreEqual(expected, actual, 0, info);
        }

        /// <summary>
        /// Assert that two bitmaps have the same size and pixels whose red,
        /// green and blue values are with a certain tolerance.
        /// </summary>
        /// <param name="expected">Bitmap expected.</param>
        /// <param name="actual">Bitmap after action.</param>
        /// <param name="tolerance">Permitted difference between pixels in the bitmaps.</param>
        /// <param name="info">Information that can be used if the bitmap comparison fail.</param>
        /// <exception cref="AssertionException">If the bitmaps do not have the same size
        /// or corresponding pixels have colours outside of the tolerance.</exception>
        public static void AreEqual(Bitmap expected, Bitmap actual, int tolerance, string info)
        {
            // Two null bitmaps count as equal. A single null fails with the info appended.
            if (expected == null)
            {
                if (actual == null)
                {
                    return;
                }
                else
                {
                    string message = "Expected is null but actual is not. " + info;
                    throw new AssertionException(message);
                }
            }

            if (actual == null)
            {
                string message = "Actual is null but expected is not. " + info;
                throw new AssertionException(message);
            }

            // compare sizes of expected and actual
            if (expected.Size != actual.Size)
            {
                string message = info + ". Sizes differ. Expected: " + expected.Size + ". Actual: " + actual.Size;
                throw new AssertionException(message);
            }

            // compare pixels of expected and actual
            for (int y = 0; y < expected.Height; y++)
            {
                for (int x = 0; x < expected.Width; x++)
                {
                    Color expectedPixel = expected.GetPixel(x, y);
                    Color actualPixel = actual.GetPixel(x, y);

                    string localInfo =
                        info +
                        ": " + x + "," + y + ": Expected: " + expectedPixel.ToString() + ", was: " + actualPixel.ToString() +
                        " ";

                    // Only red, green and blue are checked, so pixels differing only in alpha
                    // still pass. Red is tested first, so when several channels differ the message
                    // names red.
                    ComparePrimaryColours(expectedPixel.R, actualPixel.R, tolerance, localInfo + "Red value differs");
                    ComparePrimaryColours(expectedPixel.G, actualPixel.G, tolerance, localInfo + "Green value differs");
                    ComparePrimaryColours(expectedPixel.B, actualPixel.B, tolerance, localInfo + "Blue value differs");
                }
            }
        }

        /// <summary>
        /// Assert that all the pixels in a bitmap have the same colour.
        /// </summary>
        /// <param name="bitmap">Bitmap expected.</param>
        /// <param name="colour">All pixels in bitmap should have this colour.</param>
        /// <exception cref="AssertionException">If one of the pixels in the bitmap is differnet to colour.</exception>
        /// <exception cref="ArgumentNullException">bitmap is null.</exception>
        public static void IsSingleColour(Bitmap bitmap, Color colour)
        {
            IsSingleColour(bitmap, colour, 0);
        }

        /// <summary>
        /// Assert that all the pixels in a bitmap have the same colour, within a certain tolerance.
        /// </summary>
        /// <param name="bitmap">Bitmap expected.</param>
        /// <param name="colour">All pixels in bitmap should have this colour.</param>
        /// <param name="tolerance">Permitted difference.</param>
        /// <exception cref="AssertionException">If one of the pixels in the bitmap is differnet to colour and the difference/s greater than tolerance.</exception>
        /// <exception cref="ArgumentNullException">bitmap is null.</exception>
        public static void IsSingleColour(Bitmap bitmap, Color colour, int tolerance)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException("bitmap");
            }

            // Each pixel is passed to ColourAssert with its coordinates, so a failure names the
            // first offending pixel in row order.
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    ColourAssert.AreEqual(colour, bitmap.GetPixel(x, y), tolerance, "Pixel " + x + "," + y);
                }
            }
        }
        #endregion Methods

        #region Others (1)

        /// <summary>
        /// Compare two individual primary colours for the same pixel in an expected and actual bitmap.
        /// </summary>
        private static void ComparePrimaryColours(byte expected, byte actual, int tolerance, string info)
        {
            // The bytes are promoted to int before subtracting, so the difference cannot wrap and
            // always lies in 0..255. For example, expected 200 and actual 190 give 10, which fails
            // unless tolerance is at least 10. A tolerance of 0 demands an exact match, and a
            // negative tolerance fails every pixel.
            int difference = Math.Abs(expected - actual);
            if (difference > tolerance)
            {
                string message = info + ". Tolerance: " + tolerance;
                throw new AssertionException(message);
            }
        }

        #endregion Others
    }
}
