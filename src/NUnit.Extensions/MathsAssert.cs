using System.Globalization;
using NUnit.Framework;

namespace NUnit.Extensions
{
	public static class MathsAssert
	{
		public static void AreEqual(double expected, double actual)
		{
			AreEqual(expected, actual, "");
		}

		public static void AreEqual(double expected, double actual, string message)
		{
			if (!Compare(expected, actual))
			{
				// Numbers here are formatted with the current culture, unlike the invariant
				// comparison.
				message = "Expected: " + expected + ". Actual: " + actual + ". " + message;
				throw new AssertionException(message);
			}
		}

		/// <summary>
		/// Equality means identical invariant-culture text, so callers control tolerance by
		/// rounding first. NaN equals NaN because both print "NaN".
		/// </summary>
		private static bool Compare(double expected, double actual)
		{
			// Convert the doubles to strings and compare those instead as this gives users more control
			// over the tolerance they need between expected and actual doubles

			string expectedString = expected.ToString(CultureInfo.InvariantCulture);
			string actualString = actual.ToString(CultureInfo.InvariantCulture);

			return expectedString == actualString;
		}
	}
}
