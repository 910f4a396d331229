using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Dynamsoft.DotNet.TWAIN;
using MercatorTunnel;
using MercatorUi;
using MercatorUi.Twain;
using PdfSharp.Pdf.IO;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace MercatorResources.Tests
{
    public class TwainTests
    {
        private readonly Bitmap m_page1 = new Bitmap(40, 30);
        /// <summary>
        /// The two pages differ in size, so a saved file's size shows which page was written.
        /// </summary>
        private readonly Bitmap m_page2 = new Bitmap(50, 20);
        /// <summary>
        /// A new engine per test instance keeps the sources added in the constructor from piling up
        /// across tests.
        /// </summary>
        private readonly DynamicDotNetTwain m_engine = new DynamicDotNetTwain("DynamicDotNetTwain");

        public TwainTests()
        {
            m_engine.Sources.Add(new TwainSource("Camera A", m_page1));
            m_engine.Sources.Add(new TwainSource("Scanner B", m_page1, m_page2));
        }

        // The licence check stays in force: the jobs behind it start from a Twain made without its
        // constructor, given the stand-in engine.
        private static Twain MakeTwain(DeviceEnum type, DynamicDotNetTwain engine)
        {
            // GetUninitializedObject allocates the Twain without running any constructor, so every
            // field keeps its default. Only the engine field and the field behind the get-only
            // TypeTwain property are set. If either field is renamed, GetField returns null and
            // SetValue throws.
            var twain = (Twain)FormatterServices.GetUninitializedObject(typeof(Twain));
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(Twain).GetField("m_dynamicDotNetTwain", flags).SetValue(twain, engine);
            typeof(Twain).GetField("<TypeTwain>k__BackingField", flags).SetValue(twain, type);
            return twain;
        }

        /// <summary>
        /// Application.DoEvents lets the engine's Timer ticks run on this thread. The loop stops
        /// once done is true or after 10 seconds, so a scan that never reports fails the next
        /// assertion instead of hanging the run.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        // Runs the action on the TwainVideo dialog once it shows.
        private static void OnDialog(Action<TwainVideo> action)
        {
            // The acquire call that follows shows the dialog and returns only after it closes, and
            // these 20 ms ticks arrive while it runs.
            var timer = new Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                // Only a visible TwainVideo counts, so a dialog that is created but not yet shown
                // is skipped until a later tick.
                var dialog = Application.OpenForms.OfType<TwainVideo>().FirstOrDefault(form => form.Visible);
                if (dialog == null) return;
                // The timer is disposed before the action runs, so the action runs once even if
                // the dialog stays open.
                timer.Dispose();
                action(dialog);
            };
            timer.Start();
        }

        private static Image VideoOf(Form dialog)
        {
            // Single throws unless the dialog has exactly one PictureBox among its direct
            // controls.
            return dialog.Controls.OfType<PictureBox>().Single().Image;
        }

        [Fact]
        public void ConstructorRefusesAWrongToken()
        {
            // The licence check that MakeTwain avoids throws ApplicationException for a wrong
            // token.
            Assert.Throws<ApplicationException>(() => new Twain(DeviceEnum.DynamicDotNetTwain, "wrong"));
        }

        [Fact]
        public void SourcesAreListedAndTheDefaultIsTheFirstWhoseNameStartsWithTheText()
        {
            var twain = MakeTwain(DeviceEnum.DynamicDotNetTwain, m_engine);
            var sources = twain.AvailableSources();
            Assert.Equal(new[] { "Camera A", "Scanner B" }, sources.Select(item => item.Text));
            // Each item's Value is the source index as a short, in the engine's order.
            Assert.Equal(new object[] { (short)0, (short)1 }, sources.Select(item => item.Value));
            // "Scanner B" is the first name starting with "Scan", so the result is 1. A name that
            // nothing starts with gives -1.
            Assert.Equal(1, twain.DefaultSource("Scan"));
            Assert.Equal(-1, twain.DefaultSource("Printer"));

            // An engine with no sources gives null, not an empty list.
            Assert.Null(MakeTwain(DeviceEnum.DynamicDotNetTwain, new DynamicDotNetTwain("DynamicDotNetTwain")).AvailableSources());
            twain.Dispose();
            Assert.Null(twain.AvailableSources());
            // After Dispose, the source list is null and DefaultSource gives -2, which is not the
            // same as -1 for no match.
            Assert.Equal(-2, twain.DefaultSource("Scan"));
        }

        [Fact]
        public void GetDeviceAsksOncePerTypeThroughTheTunnelOrSqlServer()
        {
            Globals.ParamPos.Clear();
            Globals.TunnelObject = new Tunnel();
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                var scanner = MakeTwain(DeviceEnum.DynamicDotNetTwain, m_engine);
                Assert.Equal("", scanner.GetDevice());
                Assert.Equal("", scanner.GetDevice());
                // Two scanner calls and one webcam call send only 2 commands, so each device type
                // is asked once and later calls use the cache.
                Assert.Equal("", MakeTwain(DeviceEnum.Webcam, m_engine).GetDevice());
            }
            finally
            {
                Console.SetOut(previous);
                Globals.TunnelObject = null;
            }
            var sent = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, sent.Length);
            Assert.Contains("V_NAME='TWDEVICE_DynamicDotNetTwain' AND (V_DEVICE='TWAIN2 FreeImage Software Scanner' AND V_USER='TWAIN:FreeImage Software Scanner'", sent[0]);
            Assert.Contains("V_NAME='TWDEVICE_Webcam' AND (V_DEVICE='*' AND V_USER='*'", sent[1]);

            Globals.ParamPos.Clear();
            // With the tunnel gone and IsMajuro false, GetDevice still gives an empty string.
            Assert.Equal("", MakeTwain(DeviceEnum.DynamicDotNetTwain, m_engine).GetDevice());
            Globals.IsMajuro = true;
            // The SQL Server at localhost port 1 cannot be reached, and the 2-second connect
            // timeout keeps the failure short.
            Globals.RepData = "Data Source=localhost,1;Connect Timeout=2;Integrated Security=false;User ID=none;Password=none";
            try
            {
                var twain = MakeTwain(DeviceEnum.DynamicDotNetTwain, m_engine);
                Assert.Null(twain.GetDevice());
                // A failed query gives null and caches nothing, so the second call queries again
                // and also gives null.
                Assert.Empty(Globals.ParamPos);
                Assert.Null(twain.GetDevice());
            }
            finally
            {
                // IsMajuro is static, so it is reset here for every other test.
                Globals.IsMajuro = false;
            }
        }

        [Fact]
        public void ScannedPagesAreSavedAndReported()
        {
            var twain = MakeTwain(DeviceEnum.DynamicDotNetTwain, m_engine);
            bool? result = null;
            twain.TwainScanDone += (sender, e) => result = e.Result;

            var pdf = Path.GetTempFileName();
            // True only means the scan started. TwainScanDone reports the outcome later, once the
            // engine's timer has delivered both pages of source 1.
            Assert.True(twain.AcquireFromScannerToFile(1, pdf, false, FormatEnum.PdfMultiPage));
            Pump(() => result != null);
            Assert.True(result);
            Assert.Equal(2, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);

            result = null;
            var png = Path.GetTempFileName();
            Assert.True(twain.AcquireFromScannerToFile(1, png, false, FormatEnum.Png));
            Pump(() => result != null);
            Assert.True(result);
            using (var image = Image.FromFile(png))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                // A PNG keeps only one page, and its 40 by 30 size shows it is the first, even on
                // this second scan with the same Twain.
                Assert.Equal(m_page1.Size, image.Size);
            }

            // A source index that does not exist fails at once, without an event, and writes the
            // French message because Globals.Langue defaults to "F".
            var error = MainResourcesTests.StandardError(() => Assert.False(twain.AcquireFromScannerToFile(5, png, false, FormatEnum.Png)));
            Assert.Contains("Echec de la sélection du périphérique", error);
        }

        [Fact]
        public void CameraPreviewCapturesTheFrameOrIsLeftWithBack()
        {
            var twain = MakeTwain(DeviceEnum.Webcam, m_engine);
            Image shown = null;
            OnDialog(dialog =>
            {
                // Assert.Same below checks that the preview shows the page's own Bitmap object,
                // not a copy.
                shown = VideoOf(dialog);
                dialog.AcceptButton.PerformClick();
            });
            using (var image = Image.FromStream(new MemoryStream(twain.AcquireFromCamToBytes(0))))
            {
                Assert.Same(m_page1, shown);
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                Assert.Equal(m_page1.Size, image.Size);
            }

            var file = Path.GetTempFileName();
            OnDialog(dialog => dialog.AcceptButton.PerformClick());
            Assert.True(twain.AcquireFromCamToFile(0, file, FormatEnum.Jpeg));
            using (var image = Image.FromFile(file))
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);

            OnDialog(dialog => dialog.CancelButton.PerformClick());
            // Cancel gives null from the bytes call and false from the file call.
            Assert.Null(twain.AcquireFromCamToBytes(0));
            OnDialog(dialog => dialog.CancelButton.PerformClick());
            Assert.False(twain.AcquireFromCamToFile(0, file, FormatEnum.Png));
        }

        [Fact]
        public void FailedCaptureIsShownAndLeavesTheDialogOpen()
        {
            // The source is selected on the engine directly. The dialog is shown modeless, so
            // PerformClick runs at once on this thread.
            m_engine.SelectSourceByIndex(0);
            using (var dialog = new TwainVideo(m_engine))
            {
                dialog.Show();
                var error = MainResourcesTests.StandardError(() => dialog.AcceptButton.PerformClick());
                Assert.Contains("Echec de la capture d'image", error);
                Assert.True(dialog.Visible);
                // AcceptButton is typed as IButtonControl, so it is cast to Control to read
                // Enabled. A failed capture must leave the dialog open with Accept disabled.
                Assert.False(((Control)dialog.AcceptButton).Enabled);
            }
        }
    }
}
