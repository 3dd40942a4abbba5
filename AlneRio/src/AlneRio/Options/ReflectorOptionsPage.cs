/*
 * Implements a Tools/Options page through the EnvDTE options-page interface. OnAfterCreated must
 * run first: it keeps the DTE, creates the OptionPageProperties object the page edits, shows the
 * current application path, and sets the checkbox from whether the add-in's application is found.
 * The Register and Unregister buttons then update the stored path and the read-only text box
 * together, calling add-in registration only while the checkbox is checked.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using EnvDTE;
using AlneRio.Services.Reflector;

namespace AlneRio.Options {
    /// <summary>
    /// ComVisible exposes the page to COM, and the ProgId and Guid are the identifiers the page is
    /// registered under, so changing either breaks an existing registration.
    /// </summary>
    [ComVisible(true)]
    [ProgId("AlneRio.Options.ReflectorOptionsPage")]
    [Guid("f0a79e11-7051-4828-83b6-c0f173ba7e5f")]
    public class ReflectorOptionsPage : System.Windows.Forms.UserControl, IDTToolsOptionsPage {
        public ReflectorOptionsPage() {
            // The controls must exist before the host calls OnAfterCreated, which writes to the
            // text box and the checkbox.
            InitializeComponent();
        }

        /// <summary>
        /// Stays null until OnAfterCreated runs, and registerButton_Click reads dte.MainWindow, so
        /// that handler depends on OnAfterCreated having run first.
        /// </summary>
        DTE dte;
        /// <summary>
        /// Both button handlers write ReflectorApplication here, so they also depend on
        /// OnAfterCreated having created it.
        /// </summary>
        OptionPageProperties properties;

        /// <summary>
        /// Returns the object created in OnAfterCreated; before that call it is null.
        /// </summary>
        public void GetProperties(ref object PropertiesObject) {
            // The host gets this same instance, so changes made by the button handlers are visible
            // through it.
            PropertiesObject = properties;
        }

        /// <summary>
        /// The stored dte is what registerButton_Click passes as the owner window, and the checkbox
        /// value set here replaces the designer's checked default.
        /// </summary>
        public void OnAfterCreated(DTE dte) {
            this.dte = dte;
            properties = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
            installDirectoryTextBox.Text = findApplication();
            // This is checked only once, when the page is created; a later Register or Unregister
            // click does not recompute it.
            reflectorProCheckBox.Checked = ReflectorService.Utilities.FindReflectorProApplication() != null;
        }

        /// <summary>
        /// OK and Cancel do nothing, so a button's change to properties is not reverted by Cancel.
        /// </summary>
        public void OnCancel() {
        }

        public void OnHelp() {
        }

        public void OnOK() {
        }

        /// <summary>
        /// A null result means no application was chosen, so nothing changes.
        /// </summary>
        private void registerButton_Click(object sender, EventArgs e) {
            string application = ReflectorService.Utilities.DownloadOrLocateReflector(dte.MainWindow);
            if (application == null) {
                return;
            }
            // Registration happens before the path is stored, so if it throws, the stored path and
            // the text box keep their old values.
            if (reflectorProCheckBox.Checked) {
                ReflectorService.Utilities.RegisterApplication(application);
            }
            properties.ReflectorApplication = application;
            installDirectoryTextBox.Text = application;
        }

        /// <summary>
        /// The stored path and the text box are cleared even when nothing was found; the add-in is
        /// unregistered only for a found path with the checkbox checked.
        /// </summary>
        private void unregisterButton_Click(object sender, EventArgs e) {
            // The path is looked up again at click time instead of being read from the text box.
            var application = findApplication();
            if (application != null) {
                if (reflectorProCheckBox.Checked) {
                    ReflectorService.Utilities.UnregisterApplication(application);
                }
            }
            properties.ReflectorApplication = null;
            installDirectoryTextBox.Text = null;
        }

        /// <summary>
        /// The path stored in options wins over the add-in's application; the result is null when
        /// neither is found.
        /// </summary>
        private static string findApplication() {
            // For example, when both an options path and the add-in's application exist, the
            // options path is returned and the add-in lookup is skipped.
            var application = ReflectorService.Utilities.FindOptionsReflectorApplication();
            if (application != null) {
                return application;
            }
            application = ReflectorService.Utilities.FindReflectorProApplication();
            if (application != null) {
                return application;
            }

            return null;
        }

        private System.Windows.Forms.GroupBox reflectorGroupBox;
        private System.Windows.Forms.Label installDirLabel;
        private System.Windows.Forms.Button unregisterButton;
        private System.Windows.Forms.Button registerButton;
        private System.Windows.Forms.TextBox installDirectoryTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox infoGroupBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.CheckBox reflectorProCheckBox;
        /// <summary>
        /// InitializeComponent never assigns this field, so it stays null and Dispose only calls
        /// the base class.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout is suspended while child controls are added and resumed at the end, and
        /// label1's text is loaded from the resource entry "label1.Text".
        /// </summary>
        private void InitializeComponent() {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ReflectorOptionsPage));
            reflectorGroupBox = new System.Windows.Forms.GroupBox();
            unregisterButton = new System.Windows.Forms.Button();
            registerButton = new System.Windows.Forms.Button();
            installDirectoryTextBox = new System.Windows.Forms.TextBox();
            installDirLabel = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            infoGroupBox = new System.Windows.Forms.GroupBox();
            label2 = new System.Windows.Forms.Label();
            reflectorProCheckBox = new System.Windows.Forms.CheckBox();
            reflectorGroupBox.SuspendLayout();
            infoGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // reflectorGroupBox
            // 
            reflectorGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            reflectorGroupBox.Controls.Add(reflectorProCheckBox);
            reflectorGroupBox.Controls.Add(unregisterButton);
            reflectorGroupBox.Controls.Add(registerButton);
            reflectorGroupBox.Controls.Add(installDirectoryTextBox);
            reflectorGroupBox.Controls.Add(installDirLabel);
            reflectorGroupBox.Location = new System.Drawing.Point(4, 3);
            reflectorGroupBox.Name = "reflectorGroupBox";
            reflectorGroupBox.Size = new System.Drawing.Size(443, 122);
            reflectorGroupBox.TabIndex = 3;
            reflectorGroupBox.TabStop = false;
            reflectorGroupBox.Text = ".NET Reflector";
            // 
            // unregisterButton
            // 
            unregisterButton.Location = new System.Drawing.Point(87, 19);
            unregisterButton.Name = "unregisterButton";
            unregisterButton.Size = new System.Drawing.Size(75, 23);
            unregisterButton.TabIndex = 4;
            unregisterButton.Text = "Unregister";
            unregisterButton.UseVisualStyleBackColor = true;
            unregisterButton.Click += unregisterButton_Click;
            // 
            // registerButton
            // 
            registerButton.Location = new System.Drawing.Point(6, 19);
            registerButton.Name = "registerButton";
            registerButton.Size = new System.Drawing.Size(75, 23);
            registerButton.TabIndex = 3;
            registerButton.Text = "Register...";
            registerButton.UseVisualStyleBackColor = true;
            registerButton.Click += registerButton_Click;
            // 
            // installDirectoryTextBox
            // 
            installDirectoryTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            installDirectoryTextBox.Location = new System.Drawing.Point(6, 91);
            installDirectoryTextBox.Name = "installDirectoryTextBox";
            installDirectoryTextBox.ReadOnly = true;
            installDirectoryTextBox.Size = new System.Drawing.Size(431, 20);
            installDirectoryTextBox.TabIndex = 2;
            // 
            // installDirLabel
            // 
            installDirLabel.AutoSize = true;
            installDirLabel.Location = new System.Drawing.Point(6, 75);
            installDirLabel.Name = "installDirLabel";
            installDirLabel.Size = new System.Drawing.Size(122, 13);
            installDirLabel.TabIndex = 1;
            installDirLabel.Text = "Current application path:";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(6, 38);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(402, 78);
            label1.TabIndex = 5;
            label1.Text = resources.GetString("label1.Text");
            // 
            // infoGroupBox
            // 
            infoGroupBox.Controls.Add(label2);
            infoGroupBox.Controls.Add(label1);
            infoGroupBox.Location = new System.Drawing.Point(4, 131);
            infoGroupBox.Name = "infoGroupBox";
            infoGroupBox.Size = new System.Drawing.Size(443, 128);
            infoGroupBox.TabIndex = 4;
            infoGroupBox.TabStop = false;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label2.Location = new System.Drawing.Point(6, 16);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(160, 13);
            label2.TabIndex = 6;
            label2.Text = "Registering .NET Reflector";
            // 
            // reflectorProCheckBox
            // 
            reflectorProCheckBox.AutoSize = true;
            reflectorProCheckBox.Checked = true;
            reflectorProCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            reflectorProCheckBox.Location = new System.Drawing.Point(9, 48);
            reflectorProCheckBox.Name = "reflectorProCheckBox";
            reflectorProCheckBox.Size = new System.Drawing.Size(287, 17);
            reflectorProCheckBox.TabIndex = 5;
            reflectorProCheckBox.Text = "Also register/unregister Red Gate\'s Reflector Pro add-in";
            reflectorProCheckBox.UseVisualStyleBackColor = true;
            // 
            // ReflectorOptionsPage
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(infoGroupBox);
            this.Controls.Add(reflectorGroupBox);
            this.Name = "ReflectorOptionsPage";
            this.Size = new System.Drawing.Size(450, 300);
            reflectorGroupBox.ResumeLayout(false);
            reflectorGroupBox.PerformLayout();
            infoGroupBox.ResumeLayout(false);
            infoGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
