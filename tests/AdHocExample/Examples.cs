using System;
using System.IO;
using System.Threading;

namespace AdHocExample
{
	public class Examples
	{
		public void Passes()
		{
			// The run's current directory is the assembly's folder.
			if (!File.Exists("AdHocExample.dll"))
				throw new InvalidOperationException("Not run in the assembly's folder: " + Environment.CurrentDirectory);
			Console.WriteLine("Passes writes to the console.");
		}

		public void Fails()
		{
			throw new InvalidOperationException("Fails as expected.");
		}

		/// <summary>Test With TypeMock: writes the profiler variables that the run's process got.</summary>
		public void WritesTheProfilerSetting()
		{
			Console.WriteLine("COR_ENABLE_PROFILING=" + Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING") + " COR_PROFILER=" + Environment.GetEnvironmentVariable("COR_PROFILER"));
		}

		public void Sleeps()
		{
			Thread.Sleep(TimeSpan.FromMinutes(1));
		}
	}

	public class Program
	{
		public static int Main()
		{
			return 42;
		}
	}

	public class NoTests
	{
	}
}
