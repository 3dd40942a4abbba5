/*
 * Serializable event argument types, one carrying a test's outcome flags, message, stack trace,
 * runner, time and total count, the other an output text with its category.
 */
using System;

namespace AlneRio.Services.TestRunner {
	[Serializable]
	public class TestEventArgs : EventArgs {
		public bool IsExecuted;
		public bool IsFailure;
		public bool IsSuccess;
		public string Message;
		public string Name;
		public string StackTrace;
		public string TestRunner;
		public TimeSpan TimeSpan;
		public int TotalTests;
	}

	[Serializable]
	public class OutputStringEventArgs : EventArgs {
		private string text;
		private string category;

		public OutputStringEventArgs(string text, string category) {
			this.text = text;
			this.category = category;
		}

		public string Text {
			get { return text; }
		}

		public string Category {
			get { return category; }
		}
	}
}
