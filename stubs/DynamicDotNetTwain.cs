// Plain stand-in for the Dynamic .NET TWAIN engine (a device SDK, not served). No scanner or
// webcam is attached to these machines, so the engine plays the device: a source is a name and
// the page images it delivers, attached by adding it to the public list Sources (none by default).
// Images are saved through System.Drawing, PDF pages through PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Dynamsoft.DotNet.TWAIN.Enums;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Dynamsoft.DotNet.TWAIN.Enums
{
    public enum EnumSupportedDeviceType
    {
        SDT_TWAIN,
        SDT_WEBCAM
    }

    public enum DWTImageFileFormat
    {
        WEBTW_PNG
    }
}

namespace Dynamsoft.DotNet.TWAIN
{
    public class TwainSource
    {
        public TwainSource(string name, params Image[] pages)
        {
            Name = name;
            Pages = pages;
        }

        public string Name { get; }
        public Image[] Pages { get; }
    }

    public class IndexList
    {
        internal readonly List<int> Items;

        public IndexList(params int[] indexes)
        {
            Items = new List<int>(indexes);
        }

        public int Count => Items.Count;

        public int Add(int index)
        {
            Items.Add(index);
            return Items.Count - 1;
        }
    }

    public class DynamicDotNetTwain : IDisposable
    {
        public readonly List<TwainSource> Sources = new List<TwainSource>();
        private List<Image> m_buffer = new List<Image>();
        private TwainSource m_selected;
        private bool m_open;
        private PictureBox m_videoContainer;
        private Timer m_transfers;
        private int m_transferred;

        public DynamicDotNetTwain(string name)
        {
        }

        public event Action OnPostTransfer;
        public event Action OnPostAllTransfers;

        public EnumSupportedDeviceType SupportedDeviceType { get; set; }
        public bool IfThrowException { get; set; }
        public string Manufacturer { get; set; }
        public string ProductName { get; set; }
        public string ImageEditorWindowTitle { get; set; }
        public bool IfShowUI { get; set; }
        public bool IfDisableSourceAfterAcquire { get; set; }
        public string ErrorString { get; private set; } = "";

        public short SourceCount => (short)Sources.Count;

        public string SourceNameItems(short index)
        {
            return Sources[index].Name;
        }

        public bool SelectSourceByIndex(short index)
        {
            if (index < 0 || index >= Sources.Count) return Fail("No source at index " + index + ".");
            m_selected = Sources[index];
            return true;
        }

        public bool OpenSource()
        {
            if (m_selected == null) return Fail("No source is selected.");
            m_open = true;
            return true;
        }

        /// <summary>
        /// Opens the source and shows its first page, its video, in the video container.
        /// </summary>
        public bool EnableSource()
        {
            if (!OpenSource()) return false;
            if (m_videoContainer != null && m_selected.Pages.Length > 0) m_videoContainer.Image = m_selected.Pages[0];
            return true;
        }

        /// <summary>
        /// A closed source delivers no further page.
        /// </summary>
        public bool CloseSource()
        {
            if (m_selected == null) return Fail("No source is selected.");
            m_open = false;
            StopTransfers();
            return true;
        }

        public void SetVideoContainer(PictureBox pictureBox)
        {
            m_videoContainer = pictureBox;
        }

        // The video is the container's own image, which follows its size.
        public void ResizeVideoWindow(int x, int y, int width, int height)
        {
        }

        /// <summary>
        /// The buffer holds the source's pages from index 0 at once; OnPostTransfer is raised once a
        /// page and OnPostAllTransfers after the last, later, from the caller's message loop.
        /// </summary>
        public bool AcquireImage()
        {
            if (m_selected == null || !m_open) return Fail("No source is open.");
            StopTransfers();
            m_buffer = new List<Image>(m_selected.Pages);
            m_transferred = 0;
            m_transfers = new Timer { Interval = 1 };
            m_transfers.Tick += Transfer;
            m_transfers.Start();
            return true;
        }

        private void Transfer(object sender, EventArgs e)
        {
            if (m_transferred < m_buffer.Count)
            {
                m_transferred++;
                OnPostTransfer?.Invoke();
                return;
            }
            StopTransfers();
            OnPostAllTransfers?.Invoke();
        }

        private void StopTransfers()
        {
            if (m_transfers == null) return;
            m_transfers.Dispose();
            m_transfers = null;
        }

        public bool SaveAsBMP(string fileName, int index) => Save(fileName, index, ImageFormat.Bmp);
        public bool SaveAsJPEG(string fileName, int index) => Save(fileName, index, ImageFormat.Jpeg);
        public bool SaveAsPNG(string fileName, int index) => Save(fileName, index, ImageFormat.Png);
        public bool SaveAsTIFF(string fileName, int index) => Save(fileName, index, ImageFormat.Tiff);

        private bool Save(string fileName, int index, ImageFormat format)
        {
            if (!InBuffer(index)) return false;
            m_buffer[index].Save(fileName, format);
            return true;
        }

        public byte[] SaveImageToBytes(int index, DWTImageFileFormat format)
        {
            if (!InBuffer(index)) return null;
            using (var stream = new MemoryStream())
            {
                m_buffer[index].Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public bool SaveAsPDF(string fileName, int index) => SaveAsMultiPagePDF(fileName, new IndexList(index));

        /// <summary>
        /// One PDF page a buffer image, each page the size of its image.
        /// </summary>
        public bool SaveAsMultiPagePDF(string fileName, IndexList indexes)
        {
            if (!indexes.Items.TrueForAll(InBuffer)) return false;
            using (var document = new PdfDocument())
            {
                foreach (var index in indexes.Items)
                {
                    var stream = new MemoryStream();
                    m_buffer[index].Save(stream, ImageFormat.Png);
                    stream.Position = 0;
                    var image = XImage.FromStream(stream);
                    var page = document.AddPage();
                    page.Width = XUnit.FromPoint(image.PointWidth);
                    page.Height = XUnit.FromPoint(image.PointHeight);
                    using (var graphics = XGraphics.FromPdfPage(page))
                        graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
                }
                document.Save(fileName);
            }
            return true;
        }

        private bool InBuffer(int index)
        {
            return index >= 0 && index < m_buffer.Count || Fail("No image at index " + index + ".");
        }

        private bool Fail(string error)
        {
            ErrorString = error;
            return false;
        }

        public void Dispose()
        {
            StopTransfers();
        }
    }
}
