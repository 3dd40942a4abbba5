// Stand-in for Visual Studio's IDE (devenv.exe): the automation events the add-in subscribes to.
using System;
using System.Collections.Generic;
using EnvDTE;

namespace DevEnv
{
	/// <summary>
	/// Only OnBuildBegin exists in this stub, while Visual Studio's BuildEvents also raise
	/// OnBuildDone and per-project events.
	/// </summary>
	public class IdeEvents : Events
	{
		private readonly List<IdeCommandEvents> commandEvents = new List<IdeCommandEvents>();
		private readonly IdeBuildEvents buildEvents = new IdeBuildEvents();
		private readonly IdeTaskListEvents taskListEvents = new IdeTaskListEvents();
		private readonly IdeDebuggerEvents debuggerEvents = new IdeDebuggerEvents();

		/// <summary>Events of one command, or of every command when Guid is null.</summary>
		public CommandEvents get_CommandEvents(string Guid, int ID)
		{
			IdeCommandEvents events = new IdeCommandEvents(Guid, ID);
			commandEvents.Add(events);
			return events;
		}

		public BuildEvents BuildEvents { get { return buildEvents; } }
		public DebuggerEvents DebuggerEvents { get { return debuggerEvents; } }
		public IdeDebuggerEvents IdeDebuggerEvents { get { return debuggerEvents; } }
		public IdeBuildEvents IdeBuildEvents { get { return buildEvents; } }

		/// <summary>
		/// The Filter is ignored in this stub, and every call gets the one shared object; in Visual
		/// Studio the filter limits the events to one task category.
		/// </summary>
		public TaskListEvents get_TaskListEvents(string Filter = "")
		{
			return taskListEvents;
		}

		public IdeTaskListEvents IdeTaskListEvents { get { return taskListEvents; } }

		/// <summary>Returns true when a handler cancels the command.</summary>
		internal bool RaiseBeforeExecute(string guid, int id, object customIn, object customOut)
		{
			bool cancel = false;
			foreach (IdeCommandEvents events in commandEvents.ToArray())
				if (events.Guid == null || (string.Equals(events.Guid, guid, StringComparison.OrdinalIgnoreCase) && (events.ID == id || events.ID == 0)))
					events.Raise(guid, id, customIn, customOut, ref cancel);
			return cancel;
		}
	}

	public class IdeCommandEvents : CommandEvents
	{
		public IdeCommandEvents(string guid, int id)
		{
			Guid = guid;
			ID = id;
		}

		public string Guid { get; private set; }
		public int ID { get; private set; }
		public event _dispCommandEvents_BeforeExecuteEventHandler BeforeExecute;

		internal void Raise(string guid, int id, object customIn, object customOut, ref bool cancel)
		{
			if (BeforeExecute != null) BeforeExecute(guid, id, customIn, customOut, ref cancel);
		}
	}

	public class IdeBuildEvents : BuildEvents
	{
		public event _dispBuildEvents_OnBuildBeginEventHandler OnBuildBegin;

		public void RaiseBuildBegin(vsBuildScope scope, vsBuildAction action)
		{
			if (OnBuildBegin != null) OnBuildBegin(scope, action);
		}
	}

	public class IdeTaskListEvents : TaskListEvents
	{
		public event _dispTaskListEvents_TaskNavigatedEventHandler TaskNavigated;

		/// <summary>Returns whether a handler navigated.</summary>
		public bool RaiseTaskNavigated(TaskItem item)
		{
			bool handled = false;
			if (TaskNavigated != null) TaskNavigated(item, ref handled);
			return handled;
		}
	}
}
