/*
 * Checks the drawing, maths, object and XML asserts of NUnit.Extensions. Each test feeds inputs
 * that should pass and inputs that should raise AssertionException, so both outcomes are covered.
 * Filled makes solid bitmaps of a known colour, and NewWhole builds object graphs that differ in
 * one chosen place.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using NUnit.Framework;

namespace NUnit.Extensions.Tests
{
	/// <summary>
	/// Tests the Bitmap, Image, Colour, Maths, Object and Xml asserts.
	/// </summary>
	[TestFixture]
	public class AssertTest : TestFixtureBase
	{
		[Test]
		public void DrawingAssertsPassWithinTolerance()
		{
			ReportStart();
			// Each channel of 102,100,98 lies within 2 of 100, and within 1 of 101,100,99, so all
			// three calls pass at their tolerances.
			Bitmap expected = Filled(Color.FromArgb(100, 100, 100));
			Bitmap actual = Filled(Color.FromArgb(102, 100, 98));
			BitmapAssert.AreEqual(expected, actual, 2);
			ImageAssert.AreEqual(expected, actual, 2);
			ImageAssert.IsSingleColour(actual, Color.FromArgb(101, 100, 99), 1);
			ReportEnd();
		}

		[Test]
		public void DrawingAssertsThrowBeyondTolerance()
		{
			ReportStart();
			Bitmap expected = Filled(Color.Black);
			Bitmap actual = Filled(Color.Black);
			// This pixel's green of 3 is beyond the tolerance of 2 from black, which both the
			// equality and single-colour checks below must reject.
			actual.SetPixel(2, 1, Color.FromArgb(0, 3, 0));
			Assert.Throws<AssertionException>(() => BitmapAssert.AreEqual(expected, actual, 2));
			// A 3 by 4 bitmap is set against the 4 by 3 one from Filled, so the sizes differ.
			Assert.Throws<AssertionException>(() => ImageAssert.AreEqual(expected, new Bitmap(3, 4)));
			Assert.Throws<AssertionException>(() => BitmapAssert.IsSingleColour(actual, Color.Black, 2));
			ReportEnd();
		}

		[Test]
		public void MathsAssertComparesValues()
		{
			ReportStart();
			MathsAssert.AreEqual(0.5, 1.0 / 2);
			Assert.Throws<AssertionException>(() => MathsAssert.AreEqual(1.5, 1.25));
			ReportEnd();
		}

		[Test]
		public void ObjectAssertComparesByValue()
		{
			ReportStart();
			ObjectAssert.AreValueEqual(NewWhole("b"), NewWhole("b"));
			// Each failing pair differs in one place: a nested part's name, the type of the root,
			// or a tag ("t" against "u").
			Assert.Throws<AssertionException>(() => ObjectAssert.AreValueEqual(NewWhole("b"), NewWhole("c")));
			Assert.Throws<AssertionException>(() => ObjectAssert.AreValueEqual(new Part(), NewWhole("b")));
			Assert.Throws<AssertionException>(() => ObjectAssert.AreValueEqual(NewWhole("b"), NewWhole("b", "u")));
			ReportEnd();
		}

		[Test]
		public void XmlAssertIgnoresChildOrderOnly()
		{
			ReportStart();
			// Only the order of the b children differs, so the contents count as the same.
			XmlAssert.ContentsAreSame("<a><b x='1'><c>2</c></b><b x='3'/></a>", "<a><b x='3'/><b x='1'><c>2</c></b></a>");
			AssertionException ex = Assert.Throws<AssertionException>(() =>
				XmlAssert.ContentsAreSame("<a><b x='1'/><c>2</c></a>", "<a><c>2</c><b x='4'/></a>", "Changed"));
			// The message must name the attribute value that differs, expected '1' but found '4'.
			StringAssert.Contains("'1' but was '4'", ex.Message);
			ReportEnd();
		}

		static Bitmap Filled(Color colour)
		{
			Bitmap bitmap = new Bitmap(4, 3);
			using (Graphics graphics = Graphics.FromImage(bitmap))
				graphics.Clear(colour);
			return bitmap;
		}

		static Whole NewWhole(string name, string tag = "t")
		{
			Whole whole = new Whole { Part = new Part { Name = "a", Size = 1 } };
			whole.Parts.Add(new Part { Name = name, Size = 2 });
			whole.Tags.Add(tag);
			return whole;
		}

		public class Part
		{
			public string Name { get; set; }
			public int Size { get; set; }
		}

		public class Whole
		{
			public Part Part { get; set; }
			public Collection<Part> Parts { get; } = new Collection<Part>();
			public Collection<string> Tags { get; } = new Collection<string>();
		}
	}
}
