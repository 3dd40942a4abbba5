/*
 * Runs a three-page dialog wizard that ends with a path to a Reflector.exe, which the caller reads
 * through Application. The first page offers two choices: pick an existing Reflector.exe, or
 * choose a directory to download into. btnNext_Click validates that choice and calls
 * displayWizardPage, which records wizardState, shows one panel and, on the download page, calls
 * startDownload. startDownload runs Downloader.Download on a worker thread, and the progress,
 * completion and failure handlers move back onto the UI thread, where the zip is saved, extracted
 * and deleted. Closing the form or going back cancels a running download, tracked by
 * isDownloading.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using AlneRio.Services.Registry;

namespace AlneRio.Services.Reflector
{
    public class GetReflectorWizardForm : Form
    {
        /// <summary>
        /// Each value matches one panel inside pnlTop; displayWizardPage shows only that panel, and
        /// the Next and Back handlers switch on it.
        /// </summary>
        enum DownloadWizardState
        {
            ChooseReflectorSource,
            CopyLocalReflector,
            DownloadFromWebsite
        }

        #region Private fields

        private Panel pnlButtons;
        private Button btnPrevious;
        private Button btnNext;
        private Button btnCancel;
        private Panel pnlIntroPage;
        private PictureBox logoPictureBox;
        private Button btnChooseReflectorLocation;
        private TextBox txtLocalReflectorLocation;
        private Button btnChooseReflectorDirectory;
        private TextBox txtLocalReflectorDirectory;
        private RadioButton radLocationDownload;
        private RadioButton radLocationLocal;
        private ErrorProvider errorProvider;
        private Label lblIntoPageTitle;
        private Panel pnlTop;
        private Panel pnlDownloadFromWebsite;
        private Label lblCopyLocalTitle;
        private Panel pnlCopyLocalReflector;
        private Label lblTitleDownload;
        private ProgressBar progressBar;
        private RichTextBox rtbDownloadOutput;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Set only by displayWizardPage, so the Next and Back handlers always act on the page
        /// actually shown.
        /// </summary>
        private DownloadWizardState wizardState;

        /// <summary>
        /// Changed only by setReflectorApplication and by a download whose extracted Reflector.exe
        /// exists.
        /// </summary>
        private string application;

        /// <summary>
        /// Replaced for each download attempt and kept so its handlers can be detached and a
        /// running download cancelled.
        /// </summary>
        private Downloader downloader;
        /// <summary>
        /// True from startDownload until onDownloadCompleted or a cancel, so
        /// cancelDownloadIfInProgress asks for a stop only while a download may still be running.
        /// </summary>
        private bool isDownloading;

        #endregion

        #region Constructor

        public GetReflectorWizardForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Starts on the source page, which also checks radLocationLocal and disables Back.
            displayWizardPage(DownloadWizardState.ChooseReflectorSource);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Read by the caller after the dialog closes with DialogResult.OK.
        /// </summary>
        public string Application
        {
            get { return application; }
        }

        #endregion

        #region InitializeComponent

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        private void InitializeComponent()
        {
            this.pnlTop = new System.Windows.Forms.Panel();
            this.pnlDownloadFromWebsite = new System.Windows.Forms.Panel();
            this.rtbDownloadOutput = new System.Windows.Forms.RichTextBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblTitleDownload = new System.Windows.Forms.Label();
            this.pnlCopyLocalReflector = new System.Windows.Forms.Panel();
            this.lblCopyLocalTitle = new System.Windows.Forms.Label();
            this.pnlIntroPage = new System.Windows.Forms.Panel();
            this.btnChooseReflectorLocation = new System.Windows.Forms.Button();
            this.txtLocalReflectorLocation = new System.Windows.Forms.TextBox();
            this.btnChooseReflectorDirectory = new System.Windows.Forms.Button();
            this.txtLocalReflectorDirectory = new System.Windows.Forms.TextBox();
            this.radLocationDownload = new System.Windows.Forms.RadioButton();
            this.radLocationLocal = new System.Windows.Forms.RadioButton();
            this.lblIntoPageTitle = new System.Windows.Forms.Label();
            this.logoPictureBox = new System.Windows.Forms.PictureBox();
            this.pnlButtons = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnPrevious = new System.Windows.Forms.Button();
            this.errorProvider = new System.Windows.Forms.ErrorProvider();
            this.pnlTop.SuspendLayout();
            this.pnlDownloadFromWebsite.SuspendLayout();
            this.pnlCopyLocalReflector.SuspendLayout();
            this.pnlIntroPage.SuspendLayout();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.pnlTop.BackColor = System.Drawing.Color.White;
            this.pnlTop.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlTop.Controls.Add(this.pnlDownloadFromWebsite);
            this.pnlTop.Controls.Add(this.pnlCopyLocalReflector);
            this.pnlTop.Controls.Add(this.pnlIntroPage);
            this.pnlTop.Controls.Add(this.logoPictureBox);
            this.pnlTop.Location = new System.Drawing.Point(-2, -2);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(446, 170);
            this.pnlTop.TabIndex = 0;
            // 
            // pnlDownloadFromWebsite
            // 
            this.pnlDownloadFromWebsite.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlDownloadFromWebsite.Controls.Add(this.rtbDownloadOutput);
            this.pnlDownloadFromWebsite.Controls.Add(this.progressBar);
            this.pnlDownloadFromWebsite.Controls.Add(this.lblTitleDownload);
            this.pnlDownloadFromWebsite.Location = new System.Drawing.Point(116, 4);
            this.pnlDownloadFromWebsite.Name = "pnlDownloadFromWebsite";
            this.pnlDownloadFromWebsite.Size = new System.Drawing.Size(316, 156);
            this.pnlDownloadFromWebsite.TabIndex = 12;
            this.pnlDownloadFromWebsite.Visible = false;
            // 
            // rtbDownloadOutput
            // 
            this.rtbDownloadOutput.Location = new System.Drawing.Point(12, 28);
            this.rtbDownloadOutput.Name = "rtbDownloadOutput";
            this.rtbDownloadOutput.ReadOnly = true;
            this.rtbDownloadOutput.Size = new System.Drawing.Size(298, 92);
            this.rtbDownloadOutput.TabIndex = 13;
            this.rtbDownloadOutput.Text = "";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 124);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(298, 23);
            this.progressBar.TabIndex = 12;
            // 
            // lblTitleDownload
            // 
            this.lblTitleDownload.Location = new System.Drawing.Point(9, 8);
            this.lblTitleDownload.Name = "lblTitleDownload";
            this.lblTitleDownload.Size = new System.Drawing.Size(292, 16);
            this.lblTitleDownload.TabIndex = 11;
            this.lblTitleDownload.Text = "Downloading Reflector from reflector.red-gate.com...";
            // 
            // pnlCopyLocalReflector
            // 
            this.pnlCopyLocalReflector.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlCopyLocalReflector.Controls.Add(this.lblCopyLocalTitle);
            this.pnlCopyLocalReflector.Location = new System.Drawing.Point(116, 4);
            this.pnlCopyLocalReflector.Name = "pnlCopyLocalReflector";
            this.pnlCopyLocalReflector.Size = new System.Drawing.Size(316, 152);
            this.pnlCopyLocalReflector.TabIndex = 11;
            this.pnlCopyLocalReflector.Visible = false;
            // 
            // lblCopyLocalTitle
            // 
            this.lblCopyLocalTitle.Location = new System.Drawing.Point(10, 8);
            this.lblCopyLocalTitle.Name = "lblCopyLocalTitle";
            this.lblCopyLocalTitle.Size = new System.Drawing.Size(310, 16);
            this.lblCopyLocalTitle.TabIndex = 11;
            this.lblCopyLocalTitle.Text = "The location of .NET Reflector will be registered.";
            // 
            // pnlIntroPage
            // 
            this.pnlIntroPage.Controls.Add(this.btnChooseReflectorLocation);
            this.pnlIntroPage.Controls.Add(this.txtLocalReflectorLocation);
            this.pnlIntroPage.Controls.Add(this.btnChooseReflectorDirectory);
            this.pnlIntroPage.Controls.Add(this.txtLocalReflectorDirectory);
            this.pnlIntroPage.Controls.Add(this.radLocationLocal);
            this.pnlIntroPage.Controls.Add(this.radLocationDownload);
            this.pnlIntroPage.Controls.Add(this.lblIntoPageTitle);
            this.pnlIntroPage.Location = new System.Drawing.Point(116, 4);
            this.pnlIntroPage.Name = "pnlIntroPage";
            this.pnlIntroPage.Size = new System.Drawing.Size(316, 156);
            this.pnlIntroPage.TabIndex = 10;
            // 
            // btnChooseReflectorLocation
            // 
            this.btnChooseReflectorLocation.Location = new System.Drawing.Point(233, 62);
            this.btnChooseReflectorLocation.Name = "btnChooseReflectorLocation";
            this.btnChooseReflectorLocation.TabIndex = 11;
            this.btnChooseReflectorLocation.Text = "&Select...";
            this.btnChooseReflectorLocation.Click += new System.EventHandler(this.btnChooseReflectorLocation_Click);
            // 
            // txtLocalReflectorLocation
            // 
            this.txtLocalReflectorLocation.BackColor = System.Drawing.Color.White;
            this.txtLocalReflectorLocation.Location = new System.Drawing.Point(25, 64);
            this.txtLocalReflectorLocation.Name = "txtLocalReflectorLocation";
            this.txtLocalReflectorLocation.Size = new System.Drawing.Size(200, 21);
            this.txtLocalReflectorLocation.Text = "";
            this.txtLocalReflectorLocation.ReadOnly = true;
            // 
            // btnChooseReflectorDirectory
            // 
            this.btnChooseReflectorDirectory.Location = new System.Drawing.Point(233, 115);
            this.btnChooseReflectorDirectory.Name = "btnChooseReflectorDirectory";
            this.btnChooseReflectorDirectory.TabIndex = 12;
            this.btnChooseReflectorDirectory.Text = "&Select...";
            this.btnChooseReflectorDirectory.Click += new System.EventHandler(this.btnChooseReflectorDirectory_Click);
            // 
            // txtLocalReflectorDirectory
            // 
            this.txtLocalReflectorDirectory.BackColor = System.Drawing.Color.White;
            this.txtLocalReflectorDirectory.Location = new System.Drawing.Point(25, 117);
            this.txtLocalReflectorDirectory.Name = "txtLocalReflectorDirectory";
            this.txtLocalReflectorDirectory.Size = new System.Drawing.Size(200, 21);
            this.txtLocalReflectorDirectory.Text = "";
            this.txtLocalReflectorLocation.ReadOnly = true;
            // 
            // radLocationDownload
            // 
            this.radLocationDownload.Location = new System.Drawing.Point(9, 96);
            this.radLocationDownload.Name = "radLocationDownload";
            this.radLocationDownload.Size = new System.Drawing.Size(280, 20);
            this.radLocationDownload.TabIndex = 14;
            this.radLocationDownload.Text = "&Download it to this directory:";
            // 
            // radLocationLocal
            // 
            this.radLocationLocal.Location = new System.Drawing.Point(9, 44);
            this.radLocationLocal.Name = "radLocationLocal";
            this.radLocationLocal.Size = new System.Drawing.Size(280, 20);
            this.radLocationLocal.TabIndex = 13;
            this.radLocationLocal.TabStop = true;
            this.radLocationLocal.Text = "&Installed locally at this location:";
            // 
            // lblIntoPageTitle
            // 
            this.lblIntoPageTitle.Location = new System.Drawing.Point(9, 8);
            this.lblIntoPageTitle.Name = "lblIntoPageTitle";
            this.lblIntoPageTitle.Size = new System.Drawing.Size(292, 32);
            this.lblIntoPageTitle.TabIndex = 10;
            this.lblIntoPageTitle.Text = "Please select the location of Red Gate\'s Reflector application for ." +
                "NET:";
            // 
            // logoPictureBox
            // 
            this.logoPictureBox.Location = new System.Drawing.Point(-20, 12);
            this.logoPictureBox.Name = "logoPictureBox";
            this.logoPictureBox.Size = new System.Drawing.Size(140, 144);
            this.logoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.logoPictureBox.TabIndex = 0;
            this.logoPictureBox.TabStop = false;
            // 
            // pnlButtons
            // 
            this.pnlButtons.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlButtons.Controls.Add(this.btnCancel);
            this.pnlButtons.Controls.Add(this.btnNext);
            this.pnlButtons.Controls.Add(this.btnPrevious);
            this.pnlButtons.Location = new System.Drawing.Point(-2, 168);
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Size = new System.Drawing.Size(446, 44);
            this.pnlButtons.TabIndex = 1;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(188, 8);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(76, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnNext
            // 
            this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNext.Location = new System.Drawing.Point(356, 8);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(76, 23);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "&Next >";
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // btnPrevious
            // 
            this.btnPrevious.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnPrevious.Enabled = false;
            this.btnPrevious.Location = new System.Drawing.Point(272, 8);
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.Size = new System.Drawing.Size(76, 23);
            this.btnPrevious.TabIndex = 1;
            this.btnPrevious.Text = "< &Back";
            this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // GetReflectorWizardForm
            // 
            this.ShowInTaskbar = false;
            this.AcceptButton = this.btnNext;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(438, 208);
            this.Controls.Add(this.pnlButtons);
            this.Controls.Add(this.pnlTop);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetReflectorWizardForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "AlneRio.NET Reflector Integration";
            this.pnlTop.ResumeLayout(false);
            this.pnlDownloadFromWebsite.ResumeLayout(false);
            this.pnlCopyLocalReflector.ResumeLayout(false);
            this.pnlIntroPage.ResumeLayout(false);
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not when called with disposing
            // false.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region OnLoad
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad (e);

            // Bitmap(Type, string) loads an embedded resource named TDReflectorWizard.gif from
            // this type's assembly and namespace. That load is skipped when the form is hosted in
            // the designer.
            if (!this.DesignMode)
            {
                Bitmap bmp = new Bitmap(this.GetType(), "TDReflectorWizard.gif");
                logoPictureBox.Image = bmp;
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Cancel, the title bar close and Finish all pass through here, so a running download is
        /// stopped and this form's handlers are detached from the downloader.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            cancelDownloadIfInProgress();

            cleanupPreviousDownloadEventHandlers();
        }

        /// <summary>
        /// The filter lists only files named Reflector.exe. A chosen file also selects the
        /// local-install option and moves focus to Next.
        /// </summary>
        private void btnChooseReflectorLocation_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Red Gate's .NET Reflector|Reflector.exe";
                dialog.Title = "Choose a local version of .NET Reflector (Reflector.exe)";

                DialogResult dr = dialog.ShowDialog(this);
                // Any result other than Cancel is taken as a choice.
                if (dr != DialogResult.Cancel)
                {
                    txtLocalReflectorLocation.Text = dialog.FileName;
                    radLocationLocal.Checked = true;
                    radLocationDownload.Checked = false;
                    btnNext.Select();
                }
            }
        }

        /// <summary>
        /// The dialog can create a new folder. A chosen folder selects the download option and
        /// moves focus to Next.
        /// </summary>
        private void btnChooseReflectorDirectory_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose a directory for .NET Reflector (Reflector.exe)";
                dialog.ShowNewFolderButton = true;

                DialogResult dr = dialog.ShowDialog(this);
                if (dr != DialogResult.Cancel)
                {
                    txtLocalReflectorDirectory.Text = dialog.SelectedPath;
                    radLocationLocal.Checked = false;
                    radLocationDownload.Checked = true;
                    btnNext.Select();
                } 
            }
        }

        /// <summary>
        /// Close goes through OnClosing, which cancels any running download. The button's
        /// DialogResult of Cancel becomes the form's result.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Does nothing when no downloader exists or it has finished. Otherwise it asks the
        /// downloader to stop and clears the flag, so a second call does not cancel again.
        /// </summary>
        private void cancelDownloadIfInProgress()
        {
            if (downloader != null)
            {
                if (isDownloading)
                {
                    downloader.CancelDownload();
                    isDownloading = false;
                }
            }
        }

        /// <summary>
        /// On the source page, validates the chosen option and moves forward. On either later page
        /// the button reads Finish and closes the dialog with OK.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            switch (wizardState)
            {
                case (DownloadWizardState.ChooseReflectorSource):
                    // Clears the error icons from an earlier attempt before validating again.
                    errorProvider.SetError(txtLocalReflectorLocation, null);
                    errorProvider.SetError(txtLocalReflectorDirectory, null);

                    // For a local install, the path must be non-empty, end in reflector.exe
                    // ignoring case, and name an existing file. For example,
                    // C:\Tools\Reflector.exe passes, but C:\Tools\Other.exe fails the suffix test.
                    if (radLocationLocal.Checked)
                    {
                        // ensure a path and filename have been specified
                        if (txtLocalReflectorLocation.Text.Length == 0 ||
                            (txtLocalReflectorLocation.Text.ToLower().EndsWith("reflector.exe") == false) ||
                            System.IO.File.Exists(txtLocalReflectorLocation.Text) == false)
                        {
                            errorProvider.SetError(txtLocalReflectorLocation, "Specify a valid path to Reflector.exe");
                            errorProvider.SetIconAlignment(txtLocalReflectorLocation, ErrorIconAlignment.MiddleLeft);
                            // Returning keeps the wizard on this page, with the error icon shown
                            // to the left of the box.
                            return;
                        }

                        displayWizardPage(DownloadWizardState.CopyLocalReflector);
                    }
                    else
                    {
                        // ensure an existing directory has been specified
                        string path = txtLocalReflectorDirectory.Text;
                        // For a download, the directory must already exist.
                        if (path.Length == 0 ||
                            System.IO.Directory.Exists(path) == false)
                        {
                            errorProvider.SetError(txtLocalReflectorDirectory, "Specify a directory to store .NET Reflector (Reflector.exe)");
                            errorProvider.SetIconAlignment(txtLocalReflectorDirectory, ErrorIconAlignment.MiddleLeft);
                            return;
                        }

                        // check if there's already an exe file in the directory
                        string location = Path.Combine(path, "reflector.exe");
                        // A directory that already holds reflector.exe is refused, since the
                        // download extracts into it.
                        if (System.IO.File.Exists(location))
                        {
                            errorProvider.SetError(txtLocalReflectorDirectory, "This directory already contains .NET Reflector (Reflector.exe)");
                            errorProvider.SetIconAlignment(txtLocalReflectorDirectory, ErrorIconAlignment.MiddleLeft);
                            return;
                        }

                        // Entering this page starts the download at once.
                        displayWizardPage(DownloadWizardState.DownloadFromWebsite);
                    }
                    break;
                // Both later pages finish the same way. The download page keeps Next disabled
                // until onDownloadCompleted enables it.
                case DownloadWizardState.CopyLocalReflector:
                case DownloadWizardState.DownloadFromWebsite:
                    DialogResult = DialogResult.OK;
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Back does nothing on the first page, where the button is disabled anyway. From a later
        /// page it stops any download before returning.
        /// </summary>
        private void btnPrevious_Click(object sender, EventArgs e)
        {
            switch (wizardState)
            {
                case DownloadWizardState.ChooseReflectorSource:
                    break;

                case DownloadWizardState.CopyLocalReflector:
                case DownloadWizardState.DownloadFromWebsite:
                    cancelDownloadIfInProgress();
                    // Returning re-checks the local option, but both text boxes keep their values.
                    displayWizardPage(DownloadWizardState.ChooseReflectorSource);
                    break;
            }
        }

        #endregion

        #region Downloader stuff

        private void displayWizardPage(DownloadWizardState newWizardState)
        {
            wizardState = newWizardState;

            // hide all panels
            pnlIntroPage.Visible = false;
            // All three panels share one location, so only the panel made visible below shows.
            pnlCopyLocalReflector.Visible = false;
            pnlDownloadFromWebsite.Visible = false;

            switch (newWizardState)
            {
                case DownloadWizardState.ChooseReflectorSource:
                    pnlIntroPage.Visible = true;

                    btnPrevious.Enabled = false;
                    btnNext.Text = "&Next >";
                    btnNext.Enabled = true;
                    // The local option is checked each time this page is shown, including when
                    // coming back from the download page.
                    radLocationLocal.Checked = true;

                    btnChooseReflectorLocation.Select();
                    break;

                case DownloadWizardState.CopyLocalReflector:
                    pnlCopyLocalReflector.Visible = true;
                    pnlIntroPage.Visible = false;

                    btnPrevious.Enabled = true;
                    btnNext.Text = "&Finish";
                    btnNext.Enabled = true;

                    // Copies the path validated on the first page into application right away, so
                    // Finish needs no further step.
                    setReflectorApplication();
                    break;

                case DownloadWizardState.DownloadFromWebsite:
                    pnlDownloadFromWebsite.Visible = true;

                    btnPrevious.Enabled = true;
                    btnNext.Text = "&Finish";
                    // Finish stays disabled until onDownloadCompleted enables it.
                    btnNext.Enabled = false;

                    startDownload();
                    break;
            }
        }

        private void setReflectorApplication()
        {
            application = txtLocalReflectorLocation.Text;
        }

        private void startDownload()
        {
            // refresh the progress bar
            progressBar.Minimum = 0;
            // A maximum of 0 leaves the bar empty until the first progress event sets the real
            // total.
            progressBar.Maximum = 0;
            progressBar.Value = 0;

            // Detaches this form from any previous downloader, so that downloader's events no
            // longer reach these handlers.
            cleanupPreviousDownloadEventHandlers();

            // A new Downloader is created for each attempt, given the product name and the version
            // read from AlneRioRegistry.
            downloader = new Downloader("AlneRio.NET", AlneRioRegistry.ProductVersion);
            downloader.ProgressUpdated += new DownloadProgressHandler(onProgressUpdated);
            downloader.DownloadCompleted += new DownloadCompleteHandler(onDownloadCompleted);
            downloader.DownloadFailed += new DownloadExceptionHandler(onDownloadFailed);
            rtbDownloadOutput.Clear();

            // start the download in a separate thread
            isDownloading = true;
            addOutputMessage("Contacting website...");
            // isDownloading was set first, so Back or close can cancel even a download that has
            // just begun. Download then runs on a new foreground thread, and its events are moved
            // to the UI thread by the handlers below.
            Thread workerThread = new Thread(new ThreadStart(downloader.Download));
            workerThread.Start();
        }

        private void cleanupPreviousDownloadEventHandlers()
        {
            if (downloader != null)
            {
                // Removal works with newly built delegates because delegate equality compares the
                // target and the method.
                downloader.ProgressUpdated -= new DownloadProgressHandler(onProgressUpdated);
                downloader.DownloadCompleted -= new DownloadCompleteHandler(onDownloadCompleted);
                downloader.DownloadFailed -= new DownloadExceptionHandler(onDownloadFailed);
            }
        }

        private void onProgressUpdated(int bytesSoFar, int totalBytes)
        {
            // When called off the UI thread, the handler re-posts itself with the same arguments
            // through BeginInvoke and returns without waiting.
            if (InvokeRequired == true)
            {
                DownloadProgressHandler handler = new DownloadProgressHandler(onProgressUpdated);
                object[] args = { bytesSoFar, totalBytes };
                BeginInvoke(handler, args);
                return;
            }

            // A total of -1 hides the bar. Otherwise the bar spans 0 to totalBytes; for example,
            // 40000 of 160000 bytes fills a quarter.
            if (totalBytes != -1)
            {
                progressBar.Minimum = 0;
                progressBar.Maximum = totalBytes;
                progressBar.Value = bytesSoFar;

                // The zero-byte event ends the "Contacting website..." line with OK and announces
                // the size.
                if (bytesSoFar == 0)
                {
                    addOutputMessageLine(" OK");
                    addOutputMessage("Downloading " + totalBytes.ToString() + " bytes...");
                }
            }
            else
            {
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread. It saves the bytes as Reflector.zip in the chosen directory,
        /// extracts there with ZipUtilities.UnzipFiles, deletes the zip and then looks for
        /// Reflector.exe.
        /// </summary>
        private void onDownloadCompleted(byte[] dataDownloaded)
        {
            if (InvokeRequired == true)
            {
                DownloadCompleteHandler handler = new DownloadCompleteHandler(onDownloadCompleted);
                object[] args = { dataDownloaded };
                BeginInvoke(handler, args);
                return;
            }

            // If the bar was hidden because the size was unknown, it is shown again at 1 of 1,
            // which draws it full.
            if (progressBar.Visible == false)
            {
                progressBar.Visible = true;
                progressBar.Minimum = 0;
                progressBar.Value = progressBar.Maximum = 1;
            }

            string path = txtLocalReflectorDirectory.Text;
            string zipFileLocation = Path.Combine(path, "Reflector.zip");

            // save the file to disk (in the chosen directory)
            FileStream fs = new FileStream(zipFileLocation, System.IO.FileMode.Create);
            // The whole download is held in memory and written in one call. FileMode.Create
            // replaces any existing Reflector.zip.
            fs.Write(dataDownloaded, 0, dataDownloaded.Length);
            fs.Flush();
            fs.Close();
            addOutputMessageLine(" completed");

            // uncompress
            addOutputMessage("Extracting from zip file...");
            ZipUtilities.UnzipFiles(zipFileLocation, path);
            addOutputMessageLine(" completed");

            // delete zip file
            addOutputMessage("Deleting zip file...");
            System.IO.File.Delete(zipFileLocation);
            addOutputMessageLine(" completed");

            // check for the extracted reflector.exe file
            string applicationLocation = Path.Combine(path, "Reflector.exe");
            // Only an extracted Reflector.exe that exists sets application. Otherwise the output
            // names the path that was checked.
            if (System.IO.File.Exists(applicationLocation) == false)
            {
                addOutputMessageLine("Couldn't find file at: " + applicationLocation);
                addOutputMessage("Failed.");
            }
            else
            {
                application = applicationLocation;
                addOutputMessage("Ready.");
            }

            // Finish is enabled in both outcomes, and isDownloading is cleared so a later close
            // does not call CancelDownload.
            btnNext.Enabled = true;
            isDownloading = false;
        }

        /// <summary>
        /// The leading " Failed" finishes the pending "Contacting website..." line, followed by the
        /// exception message and a proxy hint. Next is not enabled here, so the user is left with
        /// Back or Cancel.
        /// </summary>
        private void onDownloadFailed(Exception ex)
        {
            if (InvokeRequired == true)
            {
                DownloadExceptionHandler handler = new DownloadExceptionHandler(onDownloadFailed);
                object[] args = { ex };
                BeginInvoke(handler, args);
                return;
            }

            // update the GUI with the error message
            addOutputMessageLine(" Failed");
            addOutputMessageLine(ex.Message);
            addOutputMessageLine("");
            addOutputMessage(
                "If your Internet access is through a proxy server the "
                + "automatic download may not work. Please download manually "
                + "from http://reflector.red-gate.com/");
        }

        /// <summary>
        /// Appends without a newline, so a later addOutputMessageLine can finish the same line; for
        /// example, "Deleting zip file..." is followed by " completed". Refresh repaints the box at
        /// once.
        /// </summary>
        private void addOutputMessage(string message)
        {
            rtbDownloadOutput.AppendText(message);
            rtbDownloadOutput.Refresh();
        }

        /// <summary>
        /// Same as addOutputMessage, but ends the text with a newline.
        /// </summary>
        private void addOutputMessageLine(string message)
        {
            rtbDownloadOutput.AppendText(message + "\n");
            rtbDownloadOutput.Refresh();
        }
        #endregion
    }
}
