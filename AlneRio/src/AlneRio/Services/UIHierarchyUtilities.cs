/*
 * Finds items in Visual Studio's Solution Explorer hierarchy by a backslash-separated path,
 * expanding collapsed nodes when a direct lookup fails. GetProjectItem tries a direct lookup
 * first, then a step-by-step expanding walk, then the path without its first segment, and throws
 * when all three fail. RestoreSelectedItems wraps the expanding walk and puts back the selection
 * and active window that the UI actions change.
 */
using System;
using System.Diagnostics;
using EnvDTE;

namespace AlneRio.Services
{
	/// <summary>
	/// Responsible for accessing projects in Solution Explorer.
	/// </summary>
	public class UIHierarchyUtilities
	{
		/// <summary>
		/// Captures the DTE, the active window and the selection on construction, and Dispose
		/// restores them, so it is meant for a using block.
		/// </summary>
		public class RestoreSelectedItems : IDisposable
		{
			private _DTE dte;
			private Window activeWindow;
			
			private readonly Array selectedItems;
			
			public RestoreSelectedItems(UIHierarchy hierarchy)
			{
				dte = hierarchy.DTE;
				activeWindow = dte.ActiveWindow;
				selectedItems = (Array) hierarchy.SelectedItems;
			}
			
			public void Dispose()
			{
				vsUISelectionType selectItem = vsUISelectionType.vsUISelectionTypeSelect;
				// The first item replaces the selection and each later one is toggled in,
				// rebuilding a multi-selection.
				foreach (UIHierarchyItem item in selectedItems)
				{
					item.Select(selectItem);
					selectItem = vsUISelectionType.vsUISelectionTypeToggle;
				}
				//restore active window
				if (dte.ActiveWindow != activeWindow)
					activeWindow.Activate();
			}

			/// <summary>
			/// Lets a caller change which window Dispose reactivates.
			/// </summary>
			public Window ActiveWindow
			{
				set { activeWindow = value; }
			}
		}

		public static UIHierarchyItem GetProjectItem(UIHierarchy hierarchy, string projectItemName)
		{
			UIHierarchyItem foundItem = findItem(hierarchy, projectItemName);
			if (foundItem != null)
				return foundItem;
			foundItem = findItemExpanding(hierarchy, projectItemName);
			if (foundItem != null)
			{
				Trace.WriteLine("Found after expanding search: " + projectItemName);
				return foundItem;
			}
			foundItem = findItemProjectOnly(hierarchy, projectItemName);
			if (foundItem != null)
			{
				Trace.WriteLine("Found after project search: " + projectItemName);
				return foundItem;
			}
			throw new Exception("Couldn't find project item: " + projectItemName);
		}

		private static UIHierarchyItem findItemExpanding(UIHierarchy hierarchy, string projectItemName)
		{
			using (new RestoreSelectedItems(hierarchy))
			{
				UIHierarchyItem foundItem = null;
				UIHierarchyItems items = hierarchy.UIHierarchyItems;
				string[] path = projectItemName.Split('\\');
				UIHierarchyItem[] itemsMemo = new UIHierarchyItem[path.Length];
				bool[] expandedMemo = new bool[path.Length];

				for (int i = 0; i < path.Length; i++)
				{
					string item = path[i];
					UIHierarchyItem found = findItem(items, item);
					// When a segment is missing under a collapsed parent, the parent is selected
					// and its default action run to expand it, and then the lookup is retried.
					if (found == null && foundItem != null
						&& !foundItem.UIHierarchyItems.Expanded)
					{
						foundItem.Select(vsUISelectionType.vsUISelectionTypeSelect);
						hierarchy.DoDefaultAction();
						found = findItem(items, item);
					}
					foundItem = found;
					if (foundItem == null)
						break;
					items = foundItem.UIHierarchyItems;
					itemsMemo[i] = foundItem;
					// Records each found node's expansion state before later steps expand it.
					expandedMemo[i] = items.Expanded;
				}
				// Walks back deepest first, running the default action on each node whose
				// expansion changed, so the tree returns to its earlier shape.
				for (int i = 0; i < path.Length; i++)
				{
					int j = path.Length - i - 1;
					UIHierarchyItem item = itemsMemo[j];
					if (item == null)
						continue;
					bool expandedItem = expandedMemo[j];
					if (item.UIHierarchyItems.Expanded != expandedItem)
					{
						item.Select(vsUISelectionType.vsUISelectionTypeSelect);
						hierarchy.DoDefaultAction();
					}
				}
				// Returns null if any segment was not found.
				return foundItem;
			}
		}

		private static UIHierarchyItem findItemProjectOnly(UIHierarchy hierarchy, string projectItemName)
		{
			// With no backslash, IndexOf gives -1 and the whole name is searched again; otherwise
			// the first segment is dropped.
			int slash = projectItemName.IndexOf('\\');
			projectItemName = projectItemName.Substring(slash + 1);
			return findItem(hierarchy, projectItemName);
		}

		private static UIHierarchyItem findItem(UIHierarchy hierarchy, string path)
		{
			try
			{
				return hierarchy.GetItem(path);
			}
			catch (ArgumentException)
			{
				// A missing path comes back from GetItem as an ArgumentException and is turned
				// into null for the fallback chain.
				return null;
			}
		}

		private static UIHierarchyItem findItem(UIHierarchyItems items, string name)
		{
			try
			{
				return items.Item(name);
			}
			catch (ArgumentException)
			{
				// Turns a missing child name into null, so the expanding walk can test for it.
				return null;
			}
		}
	}
}
