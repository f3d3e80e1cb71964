/*
 * Asserts that two System.Drawing colours match channel by channel: every overload funnels into
 * one method that checks red, green and blue in turn against an inclusive tolerance and throws
 * NUnit's AssertionException on the first channel outside it. Alpha is never compared.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using NUnit.Framework;

namespace NUnit.Extensions
{
	public static class ColourAssert
	{
		public static void AreEqual(Color expected, Color actual)
		{
			AreEqual(expected, actual, 0, "");
		}

		public static void AreEqual(Color expected, Color actual, int tolerance)
		{
			AreEqual(expected, actual, tolerance, "");
		}

		public static void AreEqual(Color expected, Color actual, string info)
		{
			AreEqual(expected, actual, 0, info);
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
		public static void AreEqual(Color expected, Color actual, int tolerance, string info)
		{
			ComparePrimaryColours(expected.R, actual.R, tolerance, info + ". Expected: " + expected + ", was: " + actual);
			ComparePrimaryColours(expected.G, actual.G, tolerance, info + ". Expected: " + expected + ", was: " + actual);
			ComparePrimaryColours(expected.B, actual.B, tolerance, info + ". Expected: " + expected + ", was: " + actual);
		}

		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
		static void ComparePrimaryColours(byte expected, byte actual, int tolerance, string info)
		{
			// Byte subtraction is done in int, so nothing wraps. For example, expected 100 and
			// actual 103 give 3, which passes with tolerance 3 and fails with 2.
			int difference = System.Math.Abs(expected - actual);

			if (difference > tolerance)
			{
				string message = info + ". Tolerance: " + tolerance;
				throw new AssertionException(message);
			}
		}
	}
}
