/*
 * Reads resources embedded in the executing assembly, all named under the
 * "Mercator.Resources.Resources." prefix, and turns them into a file on disk, a DataSet or
 * DataTable, an Image, or bitmaps of characters drawn with an embedded TrueType font.
 * XmlToDataTable builds on XmlToDataSet, and DrawGlyphs repeats DrawGlyph's font loading once for
 * a whole array of characters. Failures are reported in three ways: CreateBinaryFile returns the
 * exception, XmlToDataSet shows a dialog and returns null, and the image and glyph methods let
 * exceptions propagate. The class holds no state, and each call opens its own resource stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MercatorUi;
using MercatorUi.Interfaces;
using MercatorUi.Wait;

namespace MercatorResources
{
    public class MainResources : IMainResources
    {
        public MainResources() {} 

        /// <summary>
        /// Copies the named resource to destFile in 8 KB chunks, and File.Create overwrites any
        /// existing file. It returns null on success or the caught exception instead of throwing,
        /// so callers must check the return value.
        /// </summary>
        public Exception CreateBinaryFile(string resourceName, string destFile)
        {
            try
            {
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mercator.Resources.Resources." + resourceName))
                {
                    using (Stream output = File.Create(destFile))
                    {
                        var buffer = new Byte[8192];
                        int bytesRead;
                        // Read returns 0 only at end of stream, and each pass writes just
                        // bytesRead bytes. For example, a 8292-byte resource is written as 8192
                        // bytes and then 100 bytes, with no padding.
                        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                            output.Write(buffer, 0, bytesRead);
                    }
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }
        /// <summary>
        /// Reads the whole resource as XML into a new DataSet.
        /// </summary>
        public DataSet XmlToDataSet(string resourceName)
        {
            var ds = new DataSet();
            using (Stream xmlStream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream("Mercator.Resources.Resources." +
                                                                          resourceName))
            {
                try
                {
                    ds.ReadXml(xmlStream);
                }
                catch (Exception ex)
                {
                    // The wait indicator is cleared before the error dialog is shown, and null
                    // tells the caller the load failed.
                    WaitStatic.WaitClear();
                    Dialogs.Stop(ex.Message);
                    return null;
                }
            }
            return ds;
        }

        /// <summary>
        /// Returns only the first table. It returns null both when loading failed and when the XML
        /// produced no tables, so callers cannot tell those cases apart.
        /// </summary>
        public DataTable XmlToDataTable(string resourceName)
        {
            DataSet ds = XmlToDataSet(resourceName);
            if (ds != null)
            {
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
            }
            return null;
        }
        public Image Image(string resourceName)
        {
            // The stream is left open: the image reads from it for as long as the image lives.
            Stream imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mercator.Resources.Resources." + resourceName);
            return System.Drawing.Image.FromStream(imageStream);
        }
        /// <summary>
        /// Renders one character into a new transparent 32-bit ARGB bitmap of imageSize, which the
        /// caller owns and must dispose. The font resource name is the enum name with spaces
        /// replaced by underscores, plus ".TTF".
        /// </summary>
        public Image DrawGlyph(char charToDraw, GlyphFontsEnum fontName, Color color, Size imageSize, int fontSize)
        {
            using (Stream glyphFontStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mercator.Resources.Resources." + fontName.ToString().Replace(" ", "_")+".TTF"))
            {
                //'Fit the font file into byte array.
                var fontData = Marshal.AllocCoTaskMem((int)glyphFontStream.Length);
                // AddMemoryFont takes a pointer to unmanaged memory, so the font bytes are read
                // into a managed buffer and copied into the CoTaskMem block.
                var fontBuffer = new byte[glyphFontStream.Length];
                glyphFontStream.Read(fontBuffer, 0, (int)glyphFontStream.Length);
                Marshal.Copy(fontBuffer, 0, fontData, (int)glyphFontStream.Length);

                Bitmap bmp;
                using (var fontCollection = new PrivateFontCollection())
                {
                    fontCollection.AddMemoryFont(fontData, (int)glyphFontStream.Length);
                    
                    // The bytes are already copied, so the stream can be closed here. The outer
                    // using disposes it again without effect.
                    glyphFontStream.Close();
                    
                    // Every font except FontAwesome_Pro is drawn bold, using the first family
                    // loaded from the file.
                    Font glyphFont = fontName != GlyphFontsEnum.FontAwesome_Pro
                                          ? new Font(fontCollection.Families[0], fontSize, FontStyle.Bold)
                                          : new Font(fontCollection.Families[0], fontSize);
                    
                    using (glyphFont)
                    {
                        bmp = new Bitmap(imageSize.Width, imageSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            // Clearing to transparent keeps every pixel outside the glyph at alpha
                            // 0.
                            g.Clear(Color.Transparent);
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            using var sf = new StringFormat();
                            sf.Alignment = StringAlignment.Center;
                            sf.LineAlignment = StringAlignment.Center;
                            
                            using (var brush = new SolidBrush(color))
                            {
                                // The rectangle is moved down by a quarter of the gap between
                                // image height and font size, using integer division. For example,
                                // height 32 and fontSize 16 give y = 4, so the centred glyph sits
                                // slightly below the middle. A fontSize of 40 gives y = -2, which
                                // moves it up.
                                g.DrawString(new string(charToDraw, 1), glyphFont, brush, new Rectangle(0, (imageSize.Height - fontSize)/4, imageSize.Width, imageSize.Height), sf);
                            }
                            // Flush pushes any pending drawing into the bitmap before the Graphics
                            // is disposed.
                            g.Flush();
                        }
                    }
                }

                //'Release the memory allocated to font file in byte array, once the font collection that uses it is gone.
                Marshal.FreeCoTaskMem(fontData);
                return bmp;
            }
        }

        /// <summary>
        /// Works like DrawGlyph but loads the font once and draws each character into its own
        /// bitmap. The result keeps the input order, and an empty array yields an empty array. The
        /// caller must dispose each image.
        /// </summary>
        public Image[] DrawGlyphs(char[] charsToDraw, GlyphFontsEnum fontName, Color color, Size imageSize, int fontSize)
        {
            var retval = new List<Image>();

            using (Stream glyphFontStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mercator.Resources.Resources." + fontName.ToString().Replace(" ", "_") + ".TTF"))
            {
                //'Fit the font file into byte array.
                var fontData = Marshal.AllocCoTaskMem((int)glyphFontStream.Length);
                var fontBuffer = new byte[glyphFontStream.Length];
                glyphFontStream.Read(fontBuffer, 0, (int)glyphFontStream.Length);
                Marshal.Copy(fontBuffer, 0, fontData, (int)glyphFontStream.Length);

                using (var fontCollection = new PrivateFontCollection())
                {
                    fontCollection.AddMemoryFont(fontData, (int)glyphFontStream.Length);

                    glyphFontStream.Close();

                    Font glyphFont = fontName != GlyphFontsEnum.FontAwesome_Pro
                                          ? new Font(fontCollection.Families[0], fontSize, FontStyle.Bold)
                                          : new Font(fontCollection.Families[0], fontSize);
                    using (glyphFont)
                    {
                        foreach (char charToDraw in charsToDraw)
                        {
                            // Each character gets a fresh bitmap, so the returned images share no
                            // pixels.
                            var bmp = new Bitmap(imageSize.Width, imageSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                g.Clear(Color.Transparent);
                                g.SmoothingMode = SmoothingMode.HighQuality;
                                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                using var sf = new StringFormat();
                                sf.Alignment = StringAlignment.Center;
                                sf.LineAlignment = StringAlignment.Center;

                                using (var brush = new SolidBrush(color))
                                {
                                    // Uses the same vertical offset as DrawGlyph, so glyphs from
                                    // both methods line up identically.
                                    g.DrawString(new string(charToDraw, 1), glyphFont, brush, new Rectangle(0, (imageSize.Height - fontSize) / 4, imageSize.Width, imageSize.Height), sf);
                                }
                                g.Flush();
                            }
                            retval.Add(bmp);
                        }
                    }
                }

                //'Release the memory allocated to font file in byte array, once the font collection that uses it is gone.
                Marshal.FreeCoTaskMem(fontData);
            }
            // The list is converted only after every character is drawn and the font memory is
            // freed.
            return retval.ToArray();
        }
    }
}
