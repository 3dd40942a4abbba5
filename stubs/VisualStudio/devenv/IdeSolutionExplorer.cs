// Stand-in for Visual Studio's IDE (devenv.exe): Solution Explorer (UIHierarchy) over the open solution, its
// selection, and DTE.SelectedItems.
using System;
using System.Collections;
using System.Collections.Generic;
using EnvDTE;

namespace DevEnv
{
	public class IdeSolutionExplorer : UIHierarchy
	{
		private readonly Ide ide;
		private readonly List<IdeUIHierarchyItem> selected = new List<IdeUIHierarchyItem>();

		public IdeSolutionExplorer(Ide ide)
		{
			this.ide = ide;
		}

		public DTE DTE { get { return ide; } }
		public List<IdeUIHierarchyItem> Selected { get { return selected; } }
		public object SelectedItems { get { return selected.ToArray(); } }

		/// <summary>The tree: the solution's node, then its projects, folders and files.</summary>
		public UIHierarchyItems UIHierarchyItems
		{
			// Each get builds a new tree, unlike Visual Studio's lasting one, so Expanded set on a
			// level is lost and Select has to match nodes by Object rather than by identity.
			get
			{
				IdeSolution solution = (IdeSolution) ide.Solution;
				List<IdeUIHierarchyItem> projects = new List<IdeUIHierarchyItem>();
				foreach (Project project in solution.ProjectList)
					projects.Add(new IdeUIHierarchyItem(this, project.Name, project, items(((IdeProject) project).IdeProjectItems)));
				return new IdeUIHierarchyItems(new List<IdeUIHierarchyItem> { new IdeUIHierarchyItem(this, (string) solution.Properties.Item("Name").Value, solution, projects) });
			}
		}

		private List<IdeUIHierarchyItem> items(IdeProjectItems projectItems)
		{
			List<IdeUIHierarchyItem> list = new List<IdeUIHierarchyItem>();
			foreach (IdeProjectItem item in projectItems.List)
				list.Add(new IdeUIHierarchyItem(this, item.Name, item, items(item.IdeProjectItems)));
			return list;
		}

		public void DoDefaultAction()
		{
			foreach (IdeUIHierarchyItem item in selected)
				if (item.Object is IdeProjectItem && !((IdeProjectItem) item.Object).IsFolder) ((IdeProjectItem) item.Object).Open().Activate();
		}

		/// <summary>An item by its path of names from the solution's node, joined with '\'.</summary>
		public UIHierarchyItem GetItem(string Names)
		{
			UIHierarchyItems level = UIHierarchyItems;
			UIHierarchyItem item = null;
			foreach (string name in Names.Split('\\', '/'))
				level = (item = level.Item(name)).UIHierarchyItems;
			return item;
		}
	}

	public class IdeUIHierarchyItems : UIHierarchyItems
	{
		private readonly List<IdeUIHierarchyItem> items;

		public IdeUIHierarchyItems(List<IdeUIHierarchyItem> items)
		{
			this.items = items;
		}

		public bool Expanded { get; set; }

		public UIHierarchyItem Item(object index)
		{
			if (index is int && (int) index >= 1 && (int) index <= items.Count) return items[(int) index - 1];
			foreach (IdeUIHierarchyItem item in items)
				if (item.Name == index as string) return item;
			throw new ArgumentException("No item " + index + " in Solution Explorer");
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	public class IdeUIHierarchyItem : UIHierarchyItem, SelectedItem
	{
		private readonly IdeSolutionExplorer explorer;
		private readonly List<IdeUIHierarchyItem> children;

		public IdeUIHierarchyItem(IdeSolutionExplorer explorer, string name, object obj, List<IdeUIHierarchyItem> children)
		{
			this.explorer = explorer;
			Name = name;
			Object = obj;
			this.children = children;
		}

		public string Name { get; private set; }
		public object Object { get; private set; }
		public UIHierarchyItems UIHierarchyItems { get { return new IdeUIHierarchyItems(children); } }
		public Project Project { get { return Object as Project; } }
		public ProjectItem ProjectItem { get { return Object as ProjectItem; } }

		public void Select(vsUISelectionType How)
		{
			// Every selection type other than Select toggles the item here, so Extend and SetCaret
			// do not behave as they do in Visual Studio.
			if (How == vsUISelectionType.vsUISelectionTypeSelect) explorer.Selected.Clear();
			int index = explorer.Selected.FindIndex(item => item.Object == Object);
			if (index >= 0) explorer.Selected.RemoveAt(index);
			else explorer.Selected.Add(this);
		}
	}

	public class IdeSelectedItems : SelectedItems
	{
		private readonly IdeSolutionExplorer explorer;

		public IdeSelectedItems(IdeSolutionExplorer explorer)
		{
			this.explorer = explorer;
		}

		public IEnumerator GetEnumerator()
		{
			return new List<IdeUIHierarchyItem>(explorer.Selected).GetEnumerator();
		}
	}
}
