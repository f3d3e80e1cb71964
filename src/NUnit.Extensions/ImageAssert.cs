/*
 * Image comparisons that forward every overload to BitmapAssert, passing a tolerance of 0 and
 * empty info where none is given.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using NUnit.Framework;

namespace NUnit.Extensions
{
	public static class ImageAssert
	{
		public static void AreEqual(Image expected, Image actual)
		{
			AreEqual(expected, actual, 0, "");
		}

		public static void AreEqual(Image expected, Image actual, int tolerance)
		{
			AreEqual(expected, actual, tolerance, "");
		}

		public static void AreEqual(Image expected, Image actual, string info)
		{
			AreEqual(expected, actual, 0, info);
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
		public static void AreEqual(Image expected, Image actual, int tolerance, string info)
		{
			// Both images are cast to Bitmap, so any other Image subclass, such as a Metafile,
			// throws InvalidCastException before any comparison.
			BitmapAssert.AreEqual((Bitmap)expected, (Bitmap)actual, tolerance, info);
		}

		public static void IsSingleColour(Image image, Color colour)
		{
			IsSingleColour(image, colour, 0);
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
		public static void IsSingleColour(Image image, Color colour, int tolerance)
		{
			// The same cast to Bitmap applies here.
			BitmapAssert.IsSingleColour((Bitmap)image, colour, tolerance);
		}
	}
}
