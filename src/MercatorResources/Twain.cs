/*
 * Drives one Dynamic .NET TWAIN engine that acquires images from a scanner or a webcam for the
 * ITwain interface. The constructor checks a day-bound SHA-1 token and configures the engine.
 * Every other method shares that engine until Dispose sets it to null; after that each method
 * returns its failure value. Camera capture is synchronous: PrepareScan selects the source and
 * shows the TwainVideo preview, and the caller saves image 0 only if the user captured. Scanner
 * capture is asynchronous: AcquireFromScannerToFile stores the file name and format in fields and
 * attaches transfer handlers, and the save result arrives later through TwainScanDone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using Dynamsoft.DotNet.TWAIN;
using Dynamsoft.DotNet.TWAIN.Enums;
using MercatorApi;
using MercatorTunnel;
using MercatorUi;
using MercatorUi._BaseClasses;
using MercatorUi.Interfaces;
using MercatorUi.Twain;

namespace MercatorResources
{
    // ReSharper disable once UnusedMember.Global
    public class Twain : ITwain, IDisposable
    {
        /// <summary>
        /// Wrapped around the database name and date to form the text whose SHA-1 the caller must
        /// supply.
        /// </summary>
        private const string Sha1Prefix = "SHA1_PREFIX_PLACEHOLDER";
        private const string Sha1Suffix = "SHA1_SUFFIX_PLACEHOLDER";

        /// <summary>
        /// Shared by every method and null after Dispose; the null checks throughout turn that into
        /// failure results.
        /// </summary>
        private DynamicDotNetTwain m_dynamicDotNetTwain;
        /// <summary>
        /// Written by AcquireFromScannerToFile and read by the transfer handlers, which run after
        /// that method has returned.
        /// </summary>
        private FormatEnum m_formatToSave;
        private string m_baseFileName;
        /// <summary>
        /// Collects the buffer indices of pages for a multi-page PDF, and is null outside such an
        /// acquisition.
        /// </summary>
        private IndexList m_indexList;

        public Twain(DeviceEnum typeTwain, string sha1)
        {
            // The expected token is the SHA-1 of the prefix, the database name, the suffix and
            // today's date as yyyy-MM-dd in invariant culture, so a token computed on another day
            // or for another database throws.
            if (sha1 != Api.Xsha1(Sha1Prefix + Globals.DatabaseName + Sha1Suffix + DateTime.Today.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo)))
                throw new ApplicationException("SHA-1 informations error");
            TypeTwain = typeTwain;
            // The TWAIN device type gets an engine named DynamicDotNetTwain; any other type gets
            // one named DynamicDotNetTwain64 and, below, webcam support.
            m_dynamicDotNetTwain = typeTwain == DeviceEnum.DynamicDotNetTwain ? new DynamicDotNetTwain("DynamicDotNetTwain") : new DynamicDotNetTwain("DynamicDotNetTwain64");
            if (m_dynamicDotNetTwain == null)
            {
                Dialogs.Stop("Connexion au scanner impossible (vérifiez qu'il est bien installé sur le poste)");
                return;
            }
            m_dynamicDotNetTwain.SupportedDeviceType = typeTwain == DeviceEnum.DynamicDotNetTwain ? EnumSupportedDeviceType.SDT_TWAIN : EnumSupportedDeviceType.SDT_WEBCAM;
            // Failures then come back as return values and ErrorString, which each method below
            // reads for its error dialog instead of catching exceptions.
            m_dynamicDotNetTwain.IfThrowException = false;
            m_dynamicDotNetTwain.Manufacturer = "";
            m_dynamicDotNetTwain.ImageEditorWindowTitle = "";
            m_dynamicDotNetTwain.ProductName = "";
        }

        public event TwainScanDoneEventHandler TwainScanDone;

        public DeviceEnum TypeTwain { get; }

        public List<MercatorComboItem> AvailableSources()
        {
            if (m_dynamicDotNetTwain == null) return null;

            // Returns null, not an empty list, when there is no source. Otherwise each item pairs
            // a source name with its index, so two sources give values 0 and 1, the index the
            // acquire methods take.
            if (m_dynamicDotNetTwain.SourceCount == 0)
                return null;
            var ar = new List<MercatorComboItem>();
            for (short i = 0; i < m_dynamicDotNetTwain.SourceCount; i++)
            {
                ar.Add(new MercatorComboItem(m_dynamicDotNetTwain.SourceNameItems(i), i));
            }
            return ar;
        }

        /// <summary>
        /// Returns -2 when disposed, -1 when no source matches, or else the first index whose name
        /// starts with TwainDevice. An empty TwainDevice matches index 0 whenever a source exists.
        /// </summary>
        public short DefaultSource(string TwainDevice)
        {
            if (m_dynamicDotNetTwain == null) return -2;

            short indSource = 0;
            while (indSource < m_dynamicDotNetTwain.SourceCount)
            {
                if (m_dynamicDotNetTwain.SourceNameItems(indSource).StartsWith(TwainDevice))
                    return indSource;
                indSource++;
            }
            return -1;
        }

        /// <summary>
        /// Setting the field to null makes a second call harmless and turns later calls into
        /// failure results.
        /// </summary>
        public void Dispose()
        {
            if (m_dynamicDotNetTwain != null)
            {
                m_dynamicDotNetTwain.Dispose();
                m_dynamicDotNetTwain = null;
            }
        }

        public string GetDevice()
        {
            // The key embeds the enum name, so each device type has its own cached entry in
            // Globals.ParamPos.
            var paramName = "TWDEVICE_" + TypeTwain;
            // Non-TWAIN types use * for both device and user.
            var devicedefaut = TypeTwain == DeviceEnum.DynamicDotNetTwain ? "TWAIN2 FreeImage Software Scanner" : "*";
            var usr = TypeTwain == DeviceEnum.DynamicDotNetTwain ? "TWAIN:FreeImage Software Scanner" : "*";
            // The database is queried only on the first call for a key; once the key is recorded,
            // later calls read the cache.
            if (!Globals.ParamPos.ContainsKey(paramName))
            {
                if (Globals.TunnelObject != null)
                {
                    var sql = string.Format("SELECT RTRIM(V_VALUE) V_VALUE FROM T_CAI_PARAMETRE WHERE V_NAME='{0}' AND (V_DEVICE='{1}' AND V_USER='{2}' OR V_DEVICE='DEFAULT')", paramName, devicedefaut, usr);
                    Globals.TunnelObject.DoCmd(sql, true);
                    Globals.ParamPos.Add(paramName, "");
                }
                else if(Globals.IsMajuro)
                {
                    using (var command = new SqlCommand())
                    {
                        // The device comes from the DEVICE environment value, falling back to the
                        // machine name. It is passed as a parameter, uppercased and with a DEVICE:
                        // prefix.
                        var device = Api.GetEnv("DEVICE");
                        if (string.IsNullOrEmpty(device)) device = Environment.MachineName.ToUpper();
                        command.CommandText = string.Format("SELECT RTRIM(V_VALUE) V_VALUE FROM T_CAI_PARAMETRE WHERE V_NAME='{0}' AND (V_DEVICE=@DDD AND V_USER='{2}' OR V_DEVICE='DEFAULT')", paramName, devicedefaut, usr);
                        command.Parameters.AddWithValue("@DDD", "DEVICE:" + device.ToUpper()).SqlDbType = SqlDbType.Char;
                        // On a failed query null is returned and nothing is cached, so the next
                        // call queries again.
                        if (Api.SqlExec(Globals.RepData, command))
                        {
                            Globals.ParamPos.Add(paramName, "");
                        }
                        else return null;
                    }
                }
            }
            // With neither a tunnel nor a Majuro station there is no database to ask: no device is set.
            return Globals.ParamPos.TryGetValue(paramName, out var value) ? value : "";
        }

        public byte[] AcquireFromCamToBytes(short sourceIndex)
        {
            // Returns the first image as PNG bytes, or null when the source fails or the user
            // leaves the preview with Back.
            return PrepareScan(sourceIndex) ? m_dynamicDotNetTwain.SaveImageToBytes(0, DWTImageFileFormat.WEBTW_PNG) : null;
        }

        public bool AcquireFromCamToFile(short sourceIndex, string fileName, FormatEnum format)
        {
            // The format is checked only after the capture, so any format outside these four
            // throws ArgumentOutOfRangeException after the user has already captured.
            if (!PrepareScan(sourceIndex)) return false;
            var ret = true;
            switch (format)
            {
                case FormatEnum.Bmp:
                    ret = m_dynamicDotNetTwain.SaveAsBMP(fileName, 0);
                    break;
                case FormatEnum.Jpeg:
                    ret = m_dynamicDotNetTwain.SaveAsJPEG(fileName, 0);
                    break;
                case FormatEnum.Png:
                    ret = m_dynamicDotNetTwain.SaveAsPNG(fileName, 0);
                    break;
                case FormatEnum.Tiff:
                    ret = m_dynamicDotNetTwain.SaveAsTIFF(fileName, 0);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format));
            }
            return ret;
        }

        /// <summary>
        /// Returns true only when the preview closed with OK, which the Capture button sets after a
        /// successful AcquireImage; callers then save image 0.
        /// </summary>
        private bool PrepareScan(short sourceIndex)
        {
            if (m_dynamicDotNetTwain == null) return false;
            if (!m_dynamicDotNetTwain.SelectSourceByIndex(sourceIndex))
            {
                Dialogs.Stop("Echec de la sélection du périphérique : " + m_dynamicDotNetTwain.ErrorString);
                return false;
            }
            Api.WaitWindow(string.Format(_Divers.Iif_langue(Globals.Langue, "Capture depuis {0}\r\nAttendre la dernière mise au point de l'image...", "Acquiring from {0}\r\nWaiting for focus...", "Acquisition de {0}\r\nWachten voor eindfocus..."), m_dynamicDotNetTwain.SourceNameItems(sourceIndex)));
            using (var frm = new TwainVideo(m_dynamicDotNetTwain))
            {
                m_dynamicDotNetTwain.IfShowUI = true;
                m_dynamicDotNetTwain.SetVideoContainer(frm.VideoBox);
                // The wait window is cleared before the result is checked, so the error dialog
                // does not open while it is still shown.
                var ok = m_dynamicDotNetTwain.EnableSource();
                Api.WaitClear();
                if (!ok)
                {
                    Dialogs.Stop("Echec de l'ouverture de l'acquisition : " + m_dynamicDotNetTwain.ErrorString);
                    m_dynamicDotNetTwain.CloseSource();
                    return false;
                }
                // Modal and owned by Globals.WinFiche; it returns when a capture succeeds or Back
                // is pressed.
                frm.ShowDialog(Globals.WinFiche);
                // The source is closed once the preview is gone, after a capture or Back.
                m_dynamicDotNetTwain.CloseSource();
                if (frm.DialogResult == DialogResult.OK) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as acquisition has started; the saved-file result arrives later
        /// through TwainScanDone.
        /// </summary>
        public bool AcquireFromScannerToFile(short sourceIndex, string fileName, bool showUi, FormatEnum format)
        {
            if (m_dynamicDotNetTwain == null) return false;
            if (!m_dynamicDotNetTwain.SelectSourceByIndex(sourceIndex))
            {
                Dialogs.Stop("Echec de la sélection du périphérique : " + m_dynamicDotNetTwain.ErrorString);
                return false;
            }
            if (!m_dynamicDotNetTwain.OpenSource())
            {
                Dialogs.Stop("Echec de l'ouverture de l'acquisition : " + m_dynamicDotNetTwain.ErrorString);
                m_dynamicDotNetTwain.CloseSource();
                return false;
            }

            m_dynamicDotNetTwain.IfShowUI = showUi;
            // Stored for the transfer handlers, which run after this method returns.
            m_baseFileName = fileName;
            m_formatToSave = format;
            m_dynamicDotNetTwain.IfDisableSourceAfterAcquire = true;
            if (!m_dynamicDotNetTwain.AcquireImage())
            {
                Dialogs.Stop("Erreur pendant l'acquisition : " + m_dynamicDotNetTwain.ErrorString);
                m_dynamicDotNetTwain.CloseSource();
                return false;
            }
            // The engine outlives each acquisition: the handlers of an earlier one are taken off.
            m_dynamicDotNetTwain.OnPostTransfer -= dynamicDotNetTwain_OnPostTransferForMultiPagePDF;
            m_dynamicDotNetTwain.OnPostAllTransfers -= dynamicDotNetTwain_OnPostAllTransfersForMultiPagePDF;
            m_dynamicDotNetTwain.OnPostTransfer -= dynamicDotNetTwain_OnPostTransferForSingleFilePage;
            // A multi-page PDF gathers every page and saves once all transfers end; any other
            // format saves at each transfer.
            if (format == FormatEnum.PdfMultiPage)
            {
                m_indexList = new IndexList();
                m_dynamicDotNetTwain.OnPostTransfer += dynamicDotNetTwain_OnPostTransferForMultiPagePDF;
                m_dynamicDotNetTwain.OnPostAllTransfers += dynamicDotNetTwain_OnPostAllTransfersForMultiPagePDF;
            }
            else
            {
                m_indexList = null;
                m_dynamicDotNetTwain.OnPostTransfer += dynamicDotNetTwain_OnPostTransferForSingleFilePage;
            }

            return true;
        }

        private void dynamicDotNetTwain_OnPostTransferForMultiPagePDF()
        {
            // Records positions in arrival order: after three pages the list holds 0, 1 and 2.
            m_indexList.Add(m_indexList.Count);
        }

        /// <summary>
        /// Writes all gathered pages to one PDF, closes the source and raises TwainScanDone once
        /// with the save result.
        /// </summary>
        private void dynamicDotNetTwain_OnPostAllTransfersForMultiPagePDF()
        {
            var ret = m_dynamicDotNetTwain.SaveAsMultiPagePDF(m_baseFileName, m_indexList);
            m_dynamicDotNetTwain.CloseSource();
            m_indexList = null;
            TwainScanDone?.Invoke(this, new TwainScanDoneEventArgs(ret));
        }

        /// <summary>
        /// Runs on each transfer: image 0 is saved under the one stored file name, the source is
        /// closed and TwainScanDone is raised with the result.
        /// </summary>
        private void dynamicDotNetTwain_OnPostTransferForSingleFilePage()
        {
            var ret = false;
            if (m_formatToSave == FormatEnum.PdfMultiPage)
                ret = m_dynamicDotNetTwain.SaveAsMultiPagePDF(m_baseFileName, new IndexList(0));
            if (m_formatToSave == FormatEnum.Pdf)
                ret = m_dynamicDotNetTwain.SaveAsPDF(m_baseFileName, 0);
            else if (m_formatToSave == FormatEnum.Tiff)
                ret = m_dynamicDotNetTwain.SaveAsTIFF(m_baseFileName, 0);
            else if (m_formatToSave == FormatEnum.Bmp)
                ret = m_dynamicDotNetTwain.SaveAsBMP(m_baseFileName, 0);
            else if (m_formatToSave == FormatEnum.Jpeg)
                ret = m_dynamicDotNetTwain.SaveAsJPEG(m_baseFileName, 0);
            else if (m_formatToSave == FormatEnum.Png)
                ret = m_dynamicDotNetTwain.SaveAsPNG(m_baseFileName, 0);
            else
                Dialogs.Stop(_Divers.Iif_langue(Globals.Langue, "Format d'image non pris en charge...",
                                        "Image format not supported...",
                                                "Beeldformaat wordt niet ondersteund..."));

            // An unsupported format still reaches here with ret false, so listeners receive a
            // failed result after the dialog.
            m_dynamicDotNetTwain.CloseSource();
            TwainScanDone?.Invoke(this, new TwainScanDoneEventArgs(ret));
        }
    }

    /// <summary>
    /// Modal preview form that shows the live video of the engine it is given and captures a frame
    /// on demand. The engine is borrowed: the form's Dispose does not dispose it.
    /// </summary>
    public class TwainVideo : BaseForm2007
    {
        private DynamicDotNetTwain m_dynamicDotNetTwain;
        private IContainer components;
        private Panel panel1;
        internal ButtonX ButtonCancel;
        private ButtonX cmdEnregistrer;
        internal PictureBox VideoBox;

        public TwainVideo(DynamicDotNetTwain dynamicDotNetTwain) : base("TwainVideo")
        {
            m_dynamicDotNetTwain = dynamicDotNetTwain;
            InitializeComponent();
        }

        private void TwainVideo_Load(object sender, EventArgs e)
        {
            _Divers.ChangeForeColor(panel1);
        }

        private void TwainVideo_Resize(object sender, EventArgs e)
        {
            // Only while visible, so the layout in InitializeComponent, which runs before the form
            // is shown, does not resize the video window.
            if (Visible)
                m_dynamicDotNetTwain.ResizeVideoWindow(0, 0, VideoBox.Width, VideoBox.Height);
        }

        /// <summary>
        /// The button stays disabled after a failed capture, which leaves Back as the only way out.
        /// On success, DialogResult OK closes the form, and PrepareScan reads it.
        /// </summary>
        private void cmdEnregistrer_Click(object sender, EventArgs e)
        {
            cmdEnregistrer.Enabled = false;
            m_dynamicDotNetTwain.IfDisableSourceAfterAcquire = true;
            if (!m_dynamicDotNetTwain.AcquireImage())
            {
                Dialogs.Stop("Echec de la capture d'image : " + m_dynamicDotNetTwain.ErrorString);
                m_dynamicDotNetTwain.CloseSource();
                return;
            }
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// A panel docked at the bottom holds Capture and Back, whose Cancel result closes the
        /// form. The video box fills the rest, and Enter and Escape map to Capture and Back.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.ButtonCancel = new DevComponents.DotNetBar.ButtonX();
            this.cmdEnregistrer = new DevComponents.DotNetBar.ButtonX();
            this.VideoBox = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.VideoBox)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.ButtonCancel);
            this.panel1.Controls.Add(this.cmdEnregistrer);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 240);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(404, 41);
            this.panel1.TabIndex = 0;
            // 
            // ButtonCancel
            // 
            this.ButtonCancel.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.ButtonCancel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.ButtonCancel.ColorTable = DevComponents.DotNetBar.eButtonColor.BlueWithBackground;
            this.ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ButtonCancel.Location = new System.Drawing.Point(205, 8);
            this.ButtonCancel.Name = "cmdRetour";
            this.ButtonCancel.Size = new System.Drawing.Size(77, 24);
            this.ButtonCancel.TabIndex = 4;
            this.ButtonCancel.Text = "&Retour";
            // 
            // cmdEnregistrer
            // 
            this.cmdEnregistrer.AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton;
            this.cmdEnregistrer.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.cmdEnregistrer.ColorTable = DevComponents.DotNetBar.eButtonColor.BlueWithBackground;
            this.cmdEnregistrer.Location = new System.Drawing.Point(122, 8);
            this.cmdEnregistrer.Name = "cmdEnregistrer";
            this.cmdEnregistrer.Size = new System.Drawing.Size(77, 24);
            this.cmdEnregistrer.TabIndex = 3;
            this.cmdEnregistrer.Text = "C&apturer";
            this.cmdEnregistrer.Click += new System.EventHandler(this.cmdEnregistrer_Click);
            // 
            // VideoBox
            // 
            this.VideoBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VideoBox.Location = new System.Drawing.Point(0, 0);
            this.VideoBox.Name = "m_pictureBox";
            this.VideoBox.Size = new System.Drawing.Size(404, 240);
            this.VideoBox.TabIndex = 1;
            this.VideoBox.TabStop = false;
            // 
            // TwainVideo
            // 
            this.AcceptButton = this.cmdEnregistrer;
            this.CancelButton = this.ButtonCancel;
            this.ClientSize = new System.Drawing.Size(404, 281);
            this.Controls.Add(this.VideoBox);
            this.Controls.Add(this.panel1);
            this.DoubleBuffered = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TwainVideo";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.TwainVideo_Load);
            this.Resize += new System.EventHandler(this.TwainVideo_Resize);
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.VideoBox)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
