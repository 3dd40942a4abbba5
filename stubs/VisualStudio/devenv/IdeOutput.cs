// Stand-in for Visual Studio's IDE (devenv.exe): the writer its windows report to.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DevEnv
{
	/// <summary>
	/// Passes each line on and notes the threads of an add-in's own (not the pool's, not background ones) that write, so
	/// that a wait lasts until they have ended: a test run writes its last lines after its Abort command is off.
	/// </summary>
	public class IdeOutput : TextWriter
	{
		private readonly TextWriter writer;
		private readonly Thread ide = Thread.CurrentThread;
		private readonly List<Thread> writers = new List<Thread>();

		public IdeOutput(TextWriter writer)
		{
			this.writer = writer;
		}

		public override Encoding Encoding { get { return writer.Encoding; } }

		public override void Write(char value)
		{
			note();
			writer.Write(value);
		}

		public override void Write(string value)
		{
			note();
			writer.Write(value);
		}

		public override void WriteLine(string value)
		{
			note();
			writer.WriteLine(value);
		}

		public override void Flush()
		{
			writer.Flush();
		}

		/// <summary>Whether a noted thread other than the waiting one still runs.</summary>
		public bool WritersRunning(Thread waiting)
		{
			lock (writers)
			{
				writers.RemoveAll(thread => !thread.IsAlive);
				return writers.Exists(thread => thread != waiting);
			}
		}

		private void note()
		{
			Thread current = Thread.CurrentThread;
			if (current == ide || current.IsBackground || current.IsThreadPoolThread) return;
			lock (writers)
				if (!writers.Contains(current)) writers.Add(current);
		}
	}
}
