/*
 * Shows the installed test runners in a read-only grid. The constructor reads
 * AlneRioConfiguration once, skips runners with a negative Priority, wraps the rest in
 * TestRunnerItem and binds the list to the grid. The grid's columns come from the wrapper's public
 * Name, Framework and Version properties. The IDTToolsOptionsPage members do nothing because this
 * page stores no settings.
 */
namespace AlneRio.Options {
	using System;
	using System.ComponentModel;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Windows.Forms;
	using EnvDTE;

	using AlneRio.Configuration;
	using System.Runtime.InteropServices;
	using System.Reflection;

	[Guid("AF7C0D75-7E36-4059-92E0-F5C53C17A837")]
	[ProgId("AlneRio.Options.TestRunnersOptionsPage")]
	[ComVisible(true)]
	public class TestRunnersOptionsPage : System.Windows.Forms.UserControl, IDTToolsOptionsPage {
		private System.Windows.Forms.DataGridView dataGridView1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public TestRunnersOptionsPage() {
			InitializeComponent();

			List<TestRunnerItem> items = new List<TestRunnerItem>();
			AlneRioConfiguration config = new AlneRioConfiguration();
			foreach (TestRunnerInfo testRunner in config.TestRunners) {
				if (testRunner.Priority < 0) continue;
				items.Add(new TestRunnerItem(testRunner));
			}
			// The list is built only at construction, so the grid reflects the configuration as it
			// was when the page was created.
			this.dataGridView1.DataSource = items;
		}

		#region IDTToolsOptionsPage Members
		public void GetProperties(ref object PropertiesObject) {}
		public void OnAfterCreated(DTE DTEObject) {}
		public void OnCancel() {}
		public void OnHelp() {}
		public void OnOK() {}
		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
  		}

		class TestRunnerItem {
			private TestRunnerInfo testRunner;
			public TestRunnerItem(TestRunnerInfo testRunner) {
				this.testRunner = testRunner;
			}
			public string Name {
				get { return this.testRunner.Name; }
			}
			public string Framework {
				get {
					TargetFrameworkInfo framework = this.testRunner.TargetFramework;
					// A runner with no target framework shows "*" here and an empty cell under
					// Version.
					if (framework == null) return "*";
					return framework.AssemblyName.Name;
				}
			}
			public string Version {
				get {
					TargetFrameworkInfo framework = this.testRunner.TargetFramework;
					if (framework == null) return null;
					AssemblyName name = framework.AssemblyName;
					if (name.Version == null) return "*";
					string version = name.Version.ToString();
					if (framework.MaxVersion != null) {
						version += "-" + framework.MaxVersion;
					}
					return version;
				}
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.dataGridView1 = new System.Windows.Forms.DataGridView();
			((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
			this.SuspendLayout();
			// 
			// dataGridView1
			// 
			this.dataGridView1.AllowUserToAddRows = false;
			this.dataGridView1.AllowUserToDeleteRows = false;
			this.dataGridView1.AllowUserToResizeRows = false;
			this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dataGridView1.Cursor = System.Windows.Forms.Cursors.Default;
			this.dataGridView1.Location = new System.Drawing.Point(3, 3);
			this.dataGridView1.MultiSelect = false;
			this.dataGridView1.Name = "dataGridView1";
			this.dataGridView1.ReadOnly = true;
			this.dataGridView1.RowHeadersVisible = false;
			this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.dataGridView1.Size = new System.Drawing.Size(389, 283);
			this.dataGridView1.TabIndex = 1;
			// 
			// TestRunnersOptionsPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.dataGridView1);
			this.Name = "TestRunnersOptionsPage";
			this.Size = new System.Drawing.Size(395, 289);
			((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
