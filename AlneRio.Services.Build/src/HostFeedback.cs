using System;
using System.Collections;
using EnvDTE;

namespace AlneRio.Services.Build
{
	class HostFeedback : IHostFeedback
	{
		private OutputWindowPane outputWindowPane;
		private TaskItems taskItems;
		private IDictionary uniqueTasks;

		public HostFeedback(OutputWindowPane outputWindowPane, TaskItems taskItems)
		{
			this.outputWindowPane = outputWindowPane;
			this.taskItems = taskItems;
		}

		#region IHostFeedback Members

		public void BeginLogging()
		{
			this.outputWindowPane.Clear();
			this.outputWindowPane.Activate();
			this.resetUniqueTasks();
		}

		private void resetUniqueTasks()
		{
			// This hack is required to avoid weeding out legitimate duplicate error messages.
			// VS displays two identical build errors even if only one is registered here.
			// We're hoping the bug will be fixed in the next version of VS. Once it is fixed
			// we do not want to go through the extra effort of deleting most of our build
			// process to avoid duplicate task messages any longer (which would otherwise be
			// required).
			uniqueTasks = new Hashtable();
			foreach (TaskItem taskItem in taskItems)
			{
				try
				{
					addBuildTask(taskItem.FileName, taskItem.Description, taskItem.Line);
				}
				catch (NotImplementedException)
				{
					// The last task (which is never shown) throws a NotImplementedException.
					// Can't figure out why.
				}
			}
		}

		public void LogBuildTask(string text, BuildTask buildTask)
		{
			bool added = addBuildTask(buildTask.File, buildTask.Description, buildTask.Line);
			if (added)
			{
				this.outputWindowPane.OutputTaskItemString(text, toTaskPriority(buildTask.Type),
					"BuildCompile", vsTaskIcon.vsTaskIconCompile, 
					buildTask.File, buildTask.Line, buildTask.Description, true);
			}
			else
			{
				// Duplicate task. See resetUniqueTasks for explanation. 
				this.outputWindowPane.OutputString(text);
			}
		}

		private static vsTaskPriority toTaskPriority(string type)
		{
			switch (type)
			{
				case "warning":
					return vsTaskPriority.vsTaskPriorityMedium;
				case "error":
					return vsTaskPriority.vsTaskPriorityHigh;
			}
			throw new ApplicationException("Unknown build task type '" + type + "'");
		}

		public void LogTextMessage(string text)
		{
			this.outputWindowPane.OutputString(text);
		}

		#endregion

		// Returns false iff the build task has already been seen
		private bool addBuildTask(string file, string description, int line)
		{
			string key = file + "(" + line + ")#" + description;
			if (uniqueTasks[key] != null)
				return false;

			uniqueTasks[key] = key;
			return true;
		}
	}
}
