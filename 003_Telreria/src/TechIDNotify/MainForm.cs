/*
 * Shows a topmost dialog that reports the outcome of a request to run a program elevated, with the
 * message, the path and any arguments. The constructor sets up logging, fills the label, asks the
 * agent over a pipe for a company name and a logo, and then picks buttons from the status:
 * approved shows Run and Later, and denied shows only Ok. Run starts the program through the shell
 * with the runas verb. On any failure the form stays open in a red failure state; on success it
 * closes.
 */
using Telreria;
using Telreria.Shared;
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace TechIDNotify
{
    public partial class MainForm : Form
    {
        private BasicLogger log;
        private string exepath = "";
        private string exeargs = "";

        public MainForm(string status, string message, string exepath, string exeargs, string host)
        {
            InitializeComponent();
            // The title becomes "DorriRia (version)"; branding later wraps it again.
            Text = Text + " (" + Consts.Version + ")";
            // The BasicLogger constructor sets the shared static CurrentLogLevel to Info, so the
            // stored LogLevel override below must run after this line or it would be overwritten.
            log = new BasicLogger("TechIDAgent", "notify", BasicLogger.LogLevels.Info);

            string loglevel = LocalDataStore.GetStringValue("LogLevel");

            if (loglevel != "")
            {
                // A numeric stored value is skipped and Info stays in place; only level names such
                // as "debug" are applied.
                if (!int.TryParse(loglevel, out _))
                {
                    BasicLogger.LogLevels logLevel = BasicLogger.LogLevelFromString(loglevel);
                    // Unrecognised names map to Unspecified and leave the level unchanged.
                    if (logLevel != BasicLogger.LogLevels.Unspecified) BasicLogger.CurrentLogLevel = logLevel;
                }
            }

            this.exepath = exepath;
            this.exeargs = exeargs;
            this.MessageLabel.Text = message + Environment.NewLine +
                "Path:" + exepath;
            if (!string.IsNullOrEmpty(exeargs))
            {
                MessageLabel.Text += Environment.NewLine +
                    "Arguments:" + exeargs;
            }

            FetchAndApplyBranding();
            // A status other than approved or denied leaves the designer layout, where all three
            // buttons are visible.
            if (status == Consts.ElevateRequestStatus.approved)
            {
                SetAsRunPrompt();
            }
            else if (status == Consts.ElevateRequestStatus.denied)
            {
                SetAsNoticePrompt();
            }
        }

        private void SetAsRunPrompt()
        {
            OkButton.Visible = false;
            LaterButton.Visible = true;
            RunButton.Visible = true;
        }

        private void SetAsNoticePrompt()
        {
            OkButton.Visible = true;
            LaterButton.Visible = false;
            RunButton.Visible = false;
        }

        /// <summary>
        /// Switches to the Ok-only layout and replaces the whole message, path lines included, with
        /// the error text in red.
        /// </summary>
        private void SetAsFailurePrompt(string message)
        {
            SetAsNoticePrompt();
            MessageLabel.ForeColor = Color.MediumVioletRed;
            MessageLabel.Text = message;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void RunButton_Click(object sender, EventArgs ea)
        {
            if (!File.Exists(exepath))
            {
                SetAsFailurePrompt("File does not exist (" + exepath + ")");
            }
            else
            {
                try
                {
                    // With UseShellExecute, the runas verb asks Windows to start the file
                    // elevated, which normally brings up the consent prompt. If the user declines,
                    // Process.Start throws, and control lands in the catch below.
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = exepath,
                        Arguments = exeargs,
                        Verb = "runas",
                        UseShellExecute = true
                    };

                    var p = Process.Start(startInfo);
                    if (p == null)
                    {
                        throw new Exception("Process did not start for an unknown reason.");
                    }
                }
                catch (Exception ex)
                {                    
                    SetAsFailurePrompt("Process failed to start because: " + ex.Message + Environment.NewLine +
                            "Try running the process the same way you started it before.");
                    // Returning here keeps the dialog open so the user can read the error; only a
                    // successful start reaches Close.
                    return;
                }

                Close();
            }
        }        

        private void FetchAndApplyBranding()
        {
            log.Log("Querying Agent for branding information.");

            try
            {
                string companyName = null;
                string iconPath = null;

                // Both requests go over one client, company name first and then icon path. An
                // exception from either one skips all branding, is logged at Error, and leaves the
                // designer title and logo.
                using (var pipeClient = new TwoPipeClient(Consts.AgentPipeNameBranding))
                {
                    companyName = pipeClient.SendAndReceive(Consts.Branding.CompanyName, 5000);
                    iconPath = pipeClient.SendAndReceive(Consts.Branding.ElevateIcon, 5000);
                }

                // For example, a name "X" makes the title "X (DorriRia (version))".
                if (!string.IsNullOrWhiteSpace(companyName))
                    this.Text = companyName + " (" + Text + ")";

                if (TryLoadBrandingImage(iconPath, out var img))
                    LogoPictureBox.Image = img;
            }
            catch (Exception ex)
            {
                log.Log($"Failed to receive branding information from Agent: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        /// <summary>
        /// Returns true iff iconPath is non-empty and identifies an image file
        /// that GDI+ can decode. Drops the File-held handle immediately.
        /// </summary>
        private bool TryLoadBrandingImage(string iconPath, out Image img)
        {
            img = null;
            if (string.IsNullOrWhiteSpace(iconPath)) return false;

            try
            {
                // Clone to detach the Image from the file handle, so the
                // file is not kept locked while the image is shown.
                using (var fromFile = new Bitmap(iconPath))
                {
                    img = new Bitmap(fromFile);
                }
                return true;
            }
            catch (Exception)
            {
                // Any load or decode error gives false with img null, so the caller keeps the
                // designer's logo.
                return false;
            }
        }
    }
}
