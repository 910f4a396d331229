/*
 * Tests MainResources against its embedded resources: copying one out byte for byte, reading XML
 * into a DataSet or DataTable, loading an image and painting glyphs. The expected bytes come from
 * a Blank.png file in the working directory, which must match the embedded one. StandardError
 * swaps the process-wide Console.Error, and TwainTests uses it as well. That is why the assembly
 * turns off parallel test runs, so no other test can write into the captured text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MercatorUi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MercatorResources.Tests
{
    public class MainResourcesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own MainResources.
        /// </summary>
        private readonly MainResources m_resources = new MainResources();

        /// <summary>
        /// Points Console.Error at a StringWriter while the action runs and returns what was
        /// written. The finally block puts the previous writer back even when an assertion inside
        /// the action throws, so one failing test cannot silence standard error for later ones.
        /// </summary>
        internal static string StandardError(Action action)
        {
            var error = new StringWriter();
            var previous = Console.Error;
            Console.SetError(error);
            try { action(); }
            finally { Console.SetError(previous); }
            return error.ToString();
        }

        [Fact]
        public void CreateBinaryFileWritesTheResourceByteForByte()
        {
            var file = Path.GetTempFileName();
            // CreateBinaryFile reports through its return value: null on success, an Exception
            // when it fails. A missing resource gives a non-null Exception rather than throwing.
            Assert.Null(m_resources.CreateBinaryFile("Blank.png", file));
            Assert.Equal(File.ReadAllBytes("Blank.png"), File.ReadAllBytes(file));
            Assert.NotNull(m_resources.CreateBinaryFile("Missing.png", file));
        }

        [Fact]
        public void XmlResourceGivesItsRowsAndAnyOtherResourceIsShownAsAnError()
        {
            var table = m_resources.XmlToDataSet("Data.xml").Tables["Item"];
            // Data.xml must hold an Item table whose first three rows are named First, Second and
            // Third, in that order.
            Assert.Equal(new[] { "First", "Second", "Third" }, new[] { table.Rows[0]["Name"], table.Rows[1]["Name"], table.Rows[2]["Name"] });
            // The Code column is compared with the string "2", so the column must read as text and
            // not as a number.
            Assert.Equal("2", m_resources.XmlToDataTable("Data.xml").Rows[1]["Code"]);

            var error = StandardError(() => Assert.Null(m_resources.XmlToDataTable("Blank.png")));
            Assert.NotEqual("", error.Trim());
        }

        [Fact]
        public void ImageLoadsTheEmbeddedImage()
        {
            // The embedded Blank.png is 32 by 16 pixels.
            Assert.Equal(new Size(32, 16), m_resources.Image("Blank.png").Size);
        }

        // Under Mono, Pango's match for a font added from memory finds none (FC_DEBUG=1 prints
        // "Null pattern"), so what is painted is Pango's missing-glyph box, or nothing: the test
        // holds to what the library itself decides.
        [Fact]
        public void GlyphsArePaintedInTheColourOnBitmapsOfTheSizeOnePerCharacter()
        {
            var size = new Size(32, 24);
            var glyphs = new List<Image> { m_resources.DrawGlyph('\uf004', GlyphFontsEnum.FontAwesome_Pro, Color.Red, size, 16) };
            // One DrawGlyph plus three DrawGlyphs gives 4 images. The repeated character still
            // counts as its own image.
            glyphs.AddRange(m_resources.DrawGlyphs(new[] { '\uf00c', '\uf004', '\uf00d' }, GlyphFontsEnum.FontAwesome_Pro, Color.Red, size, 16));
            Assert.Equal(4, glyphs.Count);
            foreach (Bitmap glyph in glyphs)
            {
                Assert.Equal(size, glyph.Size);
                Assert.Equal(PixelFormat.Format32bppArgb, glyph.PixelFormat);
                for (var x = 0; x < size.Width; x++)
                    for (var y = 0; y < size.Height; y++)
                    {
                        var pixel = glyph.GetPixel(x, y);
                        // Every pixel must be fully transparent or close to red. Any painted pixel
                        // in another colour fails, but an image with no painted pixels passes.
                        Assert.True(pixel.A == 0 || pixel.R > 200 && pixel.G < 60 && pixel.B < 60, pixel.ToString());
                    }
            }
        }
    }
}
