using System;
using AlneRio.TestRunner.Framework;

namespace SilverlightExecute.TestRunner
{
    /// <summary>
    /// Provides utility methods for translating <see
    /// cref="TestResultSummary"/> objects to lines, and translating a line
    /// back to a TestResultSummary.
    /// </summary>
    public class TestResultSummaryUtilities
    {
		private const string prefix = "TestResultSummary?";

		/// <summary>
		/// Converts a TestResultSummary to a line.
		/// </summary>
		/// <param name="testResultSummary">
		/// The TestResultSummary to convert.
		/// </param>
		/// <returns>
		/// A properly encoded line that includes all the
		/// members of the test result summary.
		/// </returns>
		public static string ToLine(TestResultSummary testResultSummary)
		{
			string line =
				prefix +
				"Name=" + escapeNewLines(testResultSummary.Name) +
				"&IsSuccess=" + testResultSummary.IsSuccess +
				"&IsFailure=" + testResultSummary.IsFailure +
				"&IsExecuted=" + testResultSummary.IsExecuted +
				"&TestRunner=" + escapeNewLines(testResultSummary.TestRunner);

			if (testResultSummary.Message != null)
			{
				line += "&Message=" + escapeNewLines(testResultSummary.Message);
			}
			if (testResultSummary.StackTrace != null)
			{
				line += "&StackTrace=" + escapeNewLines(testResultSummary.StackTrace);
			}
			
			return line;
		}

        /// <summary>
        /// Converts a line to a TestResultSummary.
        /// </summary>
        /// <param name="line">
        /// The line that was created with <see cref="ToLine"/>.
        /// </param>
        /// <returns>
		/// The original TestResultSummary. If the line didn't originate
		/// from <see cref="ToLine"/>, then this method returns a null value.
        /// </returns>
        public static TestResultSummary FromLine(string line)
		{
			if (!line.StartsWith(prefix)) return null;
			TestResultSummary testResultSummary = 
				new TestResultSummary();
			string lineWithoutPrefix = line.Substring(prefix.Length);
			string[] parts = lineWithoutPrefix.Split("&".ToCharArray());
			foreach (string part in parts)
			{
				string[] nameValue = part.Split("=".ToCharArray(), 2);
				string memberName = nameValue[0];
				string value = nameValue[1];
				switch (memberName)
				{
					case "Name":
						testResultSummary.Name = unescapeNewLines(value);
						break;
					case "IsExecuted":
						testResultSummary.IsExecuted = bool.Parse(value);
						break;
					case "IsSuccess":
						testResultSummary.IsSuccess = bool.Parse(value);
						break;
					case "IsFailure":
						testResultSummary.IsFailure = bool.Parse(value);
						break;
					case "Message":
						testResultSummary.Message = unescapeNewLines(value);
						break;
					case "StackTrace":
						testResultSummary.StackTrace = unescapeNewLines(value);
						break;
					case "TestRunner":
						testResultSummary.TestRunner = unescapeNewLines(value);
						break;
				}
			}
			return testResultSummary;
		}

		private static string escapeNewLines(string str)
		{
			return str.Replace(Environment.NewLine, "<<<NewLine>>>").Replace("&", "<<<Ampersand>>>");
		}

		private static string unescapeNewLines(string line)
		{
			return line.Replace("<<<NewLine>>>",Environment.NewLine).Replace("<<<Ampersand>>>", "&");
		}
    }
}
