using System;
using System.Collections.Generic;
using System.Linq;
using AlneRio.Framework;

namespace AlneRio.Tests.MSTest
{
	// What a runner tells the add-in: lines by category and finished tests, in order.
	class Recorder : ITestListener
	{
		public readonly List<TestResult> Results = new List<TestResult>();
		public readonly List<string> Lines = new List<string>();

		public void WriteLine(string text, Category category)
		{
			Lines.Add(category + ": " + text);
		}

		public void TestFinished(TestResult summary)
		{
			Results.Add(summary);
			Lines.Add("Finished: " + summary.Name);
		}

		public void TestResultsUrl(string resultsUrl)
		{
		}

		public TestResult Result(string name)
		{
			return Results.Single(r => r.Name == name);
		}

		public string[] Names()
		{
			return Results.Select(r => r.Name).OrderBy(n => n).ToArray();
		}

		// Output and finished lines only (the runner also warns about a missing run configuration file).
		public string[] Output()
		{
			return Lines.Where(l => l.StartsWith("Output: ") || l.StartsWith("Finished: ")).ToArray();
		}
	}
}
