// The host's part, which can't be had here: sets Globals as the host would, creates MainResources
// and Twain as the host does, and runs the call named by its first argument on the rest.
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using MercatorResources;
using MercatorUi;
using MercatorUi.Twain;

/// <summary>
/// The first argument picks the call. A later argument that is missing throws
/// IndexOutOfRangeException, and nothing here catches it.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        Globals.DatabaseName = "EXAMPLE";
        Globals.Langue = "E";
        var resources = new MainResources();
        // With no arguments the empty string falls through to the default case.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "extract": // extract <resource> <file>
                // A null result counts as success and gives exit code 0. Otherwise the error's
                // Message is printed and the code is 1.
                var error = resources.CreateBinaryFile(args[1], args[2]);
                Console.WriteLine(error == null ? "written " + args[2] : error.Message);
                return error == null ? 0 : 1;
            case "xml": // xml <resource>
                var dataSet = resources.XmlToDataSet(args[1]);
                // A null data set ends with exit code 1 and prints nothing.
                if (dataSet == null) return 1;
                foreach (DataTable table in dataSet.Tables)
                    foreach (DataRow row in table.Rows)
                        Console.WriteLine(table.TableName + ": " + string.Join(", ", row.ItemArray));
                return 0;
            case "image": // image <resource>
                Console.WriteLine(resources.Image(args[1]).Size);
                return 0;
            case "glyph": // glyph <hex code> <colour> <width>x<height> <font size> <file>
                resources.DrawGlyph(Glyph(args[1]), GlyphFontsEnum.FontAwesome_Pro, Color.FromName(args[2]), ImageSize(args[3]), int.Parse(args[4])).Save(args[5], ImageFormat.Png);
                Console.WriteLine("written " + args[5]);
                return 0;
            case "glyphs": // glyphs <hex code,hex code,...> <colour> <width>x<height> <font size> <file prefix>
                // Codes are split on commas, so "f00c,f00d" yields two glyphs. Image i is then
                // saved as prefix plus i, for example out0.png and out1.png.
                var images = resources.DrawGlyphs(args[1].Split(',').Select(Glyph).ToArray(), GlyphFontsEnum.FontAwesome_Pro, Color.FromName(args[2]), ImageSize(args[3]), int.Parse(args[4]));
                for (var i = 0; i < images.Length; i++)
                {
                    images[i].Save(args[5] + i + ".png", ImageFormat.Png);
                    Console.WriteLine("written " + args[5] + i + ".png");
                }
                return 0;
            case "twain": // twain <token>
                try
                {
                    // The using block disposes the Twain object even when AvailableSources throws.
                    using (var twain = new Twain(DeviceEnum.DynamicDotNetTwain, args[1]))
                    {
                        var sources = twain.AvailableSources();
                        Console.WriteLine(sources == null ? "no source" : string.Join(Environment.NewLine, sources));
                    }
                    return 0;
                }
                catch (ApplicationException ex)
                {
                    // Only an ApplicationException from creating or querying Twain becomes exit
                    // code 1. Other exceptions propagate.
                    Console.WriteLine("refused: " + ex.Message);
                    return 1;
                }
            default:
                // Exit code 2 marks an unknown or absent call name.
                Console.Error.WriteLine("usage: extract|xml|image|glyph|glyphs|twain ...");
                return 2;
        }
    }

    private static char Glyph(string hex)
    {
        // "f00c" parses to 61452. The cast keeps only the low 16 bits, so "1f600" becomes 0xF600.
        return (char)int.Parse(hex, NumberStyles.HexNumber);
    }

    private static Size ImageSize(string size)
    {
        // "640x480" gives Size(640, 480). Input without an 'x' throws on parts[1].
        var parts = size.Split('x');
        return new Size(int.Parse(parts[0]), int.Parse(parts[1]));
    }
}
