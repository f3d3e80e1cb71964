/*
 * Asserts that two XML strings are equivalent using XmlDiff with child order ignored, so sibling
 * elements may appear in any order. On a mismatch, the diffgram describing the differences becomes
 * the assertion message.
 */
using System.Globalization;
using System.IO;
using NUnit.Framework;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using Microsoft.XmlDiffPatch;

namespace NUnit.Extensions
{
	public static class XmlAssert
	{
		public static void ContentsAreSame(string expectedXml, string actualXml)
		{
			ContentsAreSame(expectedXml, actualXml, "");
		}

		public static void ContentsAreSame(string expectedXml, string actualXml, string message)
		{
			// XmlDiff is given file paths, so both strings go through temporary files, which the
			// finally block deletes even if Compare throws.
			string expectedFilename = Path.GetTempFileName();
			string actualFilename = Path.GetTempFileName();

			File.WriteAllText(expectedFilename, expectedXml);
			File.WriteAllText(actualFilename, actualXml);

			TextWriter sw = new StringWriter(CultureInfo.InvariantCulture);
			XmlWriter xw = new XmlTextWriter(sw);

			XmlDiff xd = new XmlDiff(XmlDiffOptions.IgnoreChildOrder);

			bool areSame;
			try
			{
				areSame = xd.Compare(expectedFilename, actualFilename, true, xw);
			}
			finally
			{
				File.Delete(expectedFilename);
				File.Delete(actualFilename);

				xw.Close();
			}

			if (!areSame)
			{
				string error =
					message
					+ (string.IsNullOrEmpty(message) ? "" : ". ")
					+ sw.ToString();

				throw new AssertionException(error);
			}
		}
	}
}
