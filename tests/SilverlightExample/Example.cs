/*
 * Example holds the members the proxy tests call: Add returns 5, Fail always throws, and Main
 * prints its arguments and returns how many there were.
 */
using System;

namespace SilverlightExample
{
	public class Example
	{
		public int Add()
		{
			return 2 + 3;
		}

		public void Fail()
		{
			throw new InvalidOperationException("Failed on purpose.");
		}

		public static int Main(string[] args)
		{
			Console.WriteLine("Main " + string.Join(" ", args));
			return args.Length;
		}
	}
}
