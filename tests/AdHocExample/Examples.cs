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
