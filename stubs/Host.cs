// Plain stand-ins for the parts of the host desktop program that this library uses (the host
// can't be had here): its interfaces, globals, dialogs, wait window, database and tunnel access.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using MercatorUi.Twain;

namespace MercatorUi.Interfaces
{
    public interface IMainResources
    {
        Exception CreateBinaryFile(string resourceName, string destFile);
        DataSet XmlToDataSet(string resourceName);
        DataTable XmlToDataTable(string resourceName);
        Image Image(string resourceName);
        Image DrawGlyph(char charToDraw, GlyphFontsEnum fontName, Color color, Size imageSize, int fontSize);
        Image[] DrawGlyphs(char[] charsToDraw, GlyphFontsEnum fontName, Color color, Size imageSize, int fontSize);
    }

    public interface ITwain
    {
        event TwainScanDoneEventHandler TwainScanDone;
        DeviceEnum TypeTwain { get; }
        List<MercatorComboItem> AvailableSources();
        short DefaultSource(string TwainDevice);
        string GetDevice();
        byte[] AcquireFromCamToBytes(short sourceIndex);
        bool AcquireFromCamToFile(short sourceIndex, string fileName, FormatEnum format);
        bool AcquireFromScannerToFile(short sourceIndex, string fileName, bool showUi, FormatEnum format);
    }
}

namespace MercatorUi.Twain
{
    public enum DeviceEnum
    {
        DynamicDotNetTwain,
        Webcam
    }

    public enum FormatEnum
    {
        Bmp,
        Jpeg,
        Png,
        Tiff,
        Pdf,
        PdfMultiPage
    }

    public delegate void TwainScanDoneEventHandler(object sender, TwainScanDoneEventArgs e);

    public class TwainScanDoneEventArgs : EventArgs
    {
        public TwainScanDoneEventArgs(bool result)
        {
            Result = result;
        }

        public bool Result { get; }
    }
}

namespace MercatorUi.Wait
{
    public static class WaitStatic
    {
        // The host's wait display: there is none here.
        public static void WaitClear()
        {
        }
    }
}

namespace MercatorUi._BaseClasses
{
    public class BaseForm2007 : Form
    {
        public BaseForm2007(string name)
        {
            Name = name;
        }
    }
}

namespace MercatorUi
{
    public enum GlyphFontsEnum
    {
        FontAwesome_Pro
    }

    public static class Dialogs
    {
        // No one is there to close a message box, so the message goes to standard error.
        public static void Stop(string message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Globals
    {
        public static string DatabaseName = "";
        public static Dictionary<string, string> ParamPos = new Dictionary<string, string>();
        public static MercatorTunnel.Tunnel TunnelObject;
        public static bool IsMajuro;
        public static string RepData = "";
        public static string Langue = "F";
        public static Form WinFiche;
    }

    public static class _Divers
    {
        // "F" French, "E" English, "N" Dutch.
        public static string Iif_langue(string langue, string fr, string en, string nl)
        {
            return langue == "E" ? en : langue == "N" ? nl : fr;
        }

        // The host's colour theme: nothing to change here.
        public static void ChangeForeColor(Control control)
        {
        }
    }

    public class MercatorComboItem
    {
        public MercatorComboItem(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; }
        public object Value { get; }

        public override string ToString()
        {
            return Text;
        }
    }
}

namespace MercatorApi
{
    public static class Api
    {
        public static string Xsha1(string text)
        {
            using (var sha1 = SHA1.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha1.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string GetEnv(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        public static bool SqlExec(string connectionString, SqlCommand command)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The host's wait window: there is none here.
        public static void WaitWindow(string text)
        {
        }

        public static void WaitClear()
        {
        }
    }
}

namespace MercatorTunnel
{
    public class Tunnel
    {
        // The tunnel's server isn't here: each command is written to standard output.
        public void DoCmd(string sql, bool wait)
        {
            Console.WriteLine(sql);
        }
    }
}
