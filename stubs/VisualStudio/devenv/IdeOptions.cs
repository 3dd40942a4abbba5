// Stand-in for Visual Studio's IDE (devenv.exe): the Tools > Options dialog with the add-ins' pages (.AddIn <ToolsOptionsPage>).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using EnvDTE;

namespace DevEnv
{
	/// <summary>
	/// Tools > Options: opens the pages that the loaded add-ins name, as Visual Studio does: creates each page's
	/// UserControl by its type, calls OnAfterCreated(DTE) and GetProperties, shows it in a dialog; OK calls OnOK on
	/// every page, Cancel OnCancel. The controls of a page can be set by name so the dialog can be driven by typing.
	/// </summary>
	public class IdeOptions
	{
		private readonly Ide ide;
		private Form dialog;
		private readonly Dictionary<string, UserControl> pages = new Dictionary<string, UserControl>(StringComparer.OrdinalIgnoreCase);
		private UserControl current;

		public IdeOptions(Ide ide)
		{
			this.ide = ide;
		}

		/// <summary>The pages the add-ins name, as "Category/SubCategory" to "assembly path|class name".</summary>
		public IDictionary<string, string> PageNames
		{
			get
			{
				Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (IdeAddIn addIn in ide.AddIns)
					foreach (string page in addIn.OptionsPages)
					{
						int colon = page.IndexOf(": ");
						names[page.Substring(0, colon)] = addIn.AssemblyPath + "|" + page.Substring(colon + 2);
					}
				return names;
			}
		}

		public bool IsOpen { get { return dialog != null; } }
		public UserControl CurrentPage { get { return current; } }

		/// <summary>Opens the dialog (if closed) and shows a page, creating it on first show; null shows the first page.</summary>
		public void Show(string name)
		{
			IDictionary<string, string> names = PageNames;
			if (name == null) foreach (string first in names.Keys) { name = first; break; }
			string key = null;
			foreach (string candidate in names.Keys)
				if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase) || candidate.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)) key = candidate;
			if (key == null)
			{
				ide.Output.WriteLine("No options page " + name);
				return;
			}
			if (dialog == null)
			{
				dialog = new Form();
				dialog.Text = "Options";
				dialog.StartPosition = FormStartPosition.Manual;
				dialog.Location = new System.Drawing.Point(0, 0);
				dialog.ClientSize = new System.Drawing.Size(520, 440);
			}
			UserControl page;
			if (!pages.TryGetValue(key, out page))
			{
				string[] type = names[key].Split('|');
				page = (UserControl) Assembly.LoadFrom(type[0]).CreateInstance(type[1], false);
				if (page == null) throw new ApplicationException("Couldn't find class " + type[1] + " in " + type[0]);
				((IDTToolsOptionsPage) page).OnAfterCreated(ide);
				object properties = null;
				((IDTToolsOptionsPage) page).GetProperties(ref properties);
				pages.Add(key, page);
			}
			if (current != null) dialog.Controls.Remove(current);
			current = page;
			page.Location = new System.Drawing.Point(8, 8);
			dialog.Controls.Add(page);
			dialog.Text = "Options - " + key.Replace("/", " - ");
			dialog.Show();
			Application.DoEvents();
			ide.Output.WriteLine("Options: " + key);
			print(page);
		}

		/// <summary>Sets a control of the shown page by name: a check box or radio button to true/false, a text box to the text.</summary>
		public void Set(string controlName, string value)
		{
			Control[] found = current == null ? new Control[0] : current.Controls.Find(controlName, true);
			if (found.Length == 0)
			{
				ide.Output.WriteLine("No control " + controlName + (current == null ? " (no options page is open)" : " on " + current.Name));
				return;
			}
			if (found[0] is CheckBox) ((CheckBox) found[0]).Checked = bool.Parse(value);
			else if (found[0] is RadioButton) ((RadioButton) found[0]).Checked = bool.Parse(value);
			else found[0].Text = value;
			Application.DoEvents();
			ide.Output.WriteLine("Options: " + controlName + " = " + value);
		}

		/// <summary>Clicks a button of the shown page by name, as the user does.</summary>
		public void Click(string buttonName)
		{
			Control[] found = current == null ? new Control[0] : current.Controls.Find(buttonName, true);
			if (found.Length == 0 || !(found[0] is Button))
			{
				ide.Output.WriteLine("No button " + buttonName + (current == null ? " (no options page is open)" : " on " + current.Name));
				return;
			}
			ide.Output.WriteLine("Options: click " + buttonName);
			((Button) found[0]).PerformClick();
			Application.DoEvents();
			print(current);
		}

		/// <summary>Closes the dialog: OnOK (ok) or OnCancel on every page created, as Visual Studio does.</summary>
		public void Close(bool ok)
		{
			if (dialog == null)
			{
				ide.Output.WriteLine("The Options dialog is not open");
				return;
			}
			foreach (UserControl page in pages.Values)
				if (ok) ((IDTToolsOptionsPage) page).OnOK();
				else ((IDTToolsOptionsPage) page).OnCancel();
			dialog.Close();
			dialog.Dispose();
			dialog = null;
			current = null;
			pages.Clear();
			ide.Output.WriteLine("Options: " + (ok ? "OK" : "Cancel"));
		}

		/// <summary>Writes the page's controls with their values (check boxes, radio buttons, text boxes, grid rows).</summary>
		private void print(Control parent)
		{
			foreach (Control control in parent.Controls)
			{
				if (control is CheckBox) ide.Output.WriteLine("  " + control.Name + " = " + ((CheckBox) control).Checked + "  \"" + control.Text + "\"");
				else if (control is RadioButton) ide.Output.WriteLine("  " + control.Name + " = " + ((RadioButton) control).Checked + "  \"" + control.Text + "\"");
				else if (control is TextBoxBase) ide.Output.WriteLine("  " + control.Name + " = \"" + control.Text + "\"" + (control.Enabled ? "" : " (disabled)"));
				else if (control is DataGridView)
					foreach (DataGridViewRow row in ((DataGridView) control).Rows)
					{
						List<string> cells = new List<string>();
						foreach (DataGridViewCell cell in row.Cells) cells.Add(Convert.ToString(cell.Value));
						ide.Output.WriteLine("  " + control.Name + ": " + string.Join(" | ", cells.ToArray()));
					}
				print(control);
			}
		}
	}
}
