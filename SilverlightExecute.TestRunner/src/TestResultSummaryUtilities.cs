/*
 * Encodes a TestResultSummary as one query-string-like line and decodes it again, so results can
 * cross process boundaries as text. ToLine on the producing side and FromLine in ErrorReader must
 * agree on the prefix, the field names and the newline marker.
 */
using System;
using AlneRio.TestRunner.Framework;

namespace SilverlightExecute.TestRunner
{
	public class TestResultSummaryUtilities
	{
		private const string prefix = "TestResultSummary?";

		public static string ToLine(TestResultSummary testResultSummary)
		{
			// Booleans print as "True" or "False", which bool.Parse reads back. Name=T with
			// success gives
			// "TestResultSummary?Name=T&IsSuccess=True&IsFailure=False&IsExecuted=True&TestRunner=R".
			string result =	prefix +
				"Name=" + escapeNewLines(testResultSummary.Name) +
				"&IsSuccess=" + testResultSummary.IsSuccess +
				"&IsFailure=" + testResultSummary.IsFailure +
				"&IsExecuted=" + testResultSummary.IsExecuted +
				"&TestRunner=" + escapeNewLines(testResultSummary.TestRunner);
			// Message and StackTrace are written only when they are non-null, so a decoded summary
			// leaves them null when they were absent.
			if (testResultSummary.Message != null) {
				result += "&Message=" + escapeNewLines(testResultSummary.Message); 
			}
			if (testResultSummary.StackTrace != null) {
				result += "&StackTrace=" + escapeNewLines(testResultSummary.StackTrace); 
			}
			return result;
		}

		public static TestResultSummary FromLine(string line)
		{
			// Returning null for lines without the prefix tells ErrorReader to treat them as plain
			// error output.
			if (!line.StartsWith(prefix)) return null;
			
			TestResultSummary result = new TestResultSummary();
			string nameValuePairs = line.Substring(prefix.Length);
			foreach (string nameValuePair in nameValuePairs.Split("&".ToCharArray())) {
				// Splits on the first '=' only, so values may themselves contain '='; names that
				// are not listed below are ignored.
				string[] parts = nameValuePair.Split("=".ToCharArray(), 2);
				string name = parts[0];
				string value = parts[1];
				switch (name) {
					case "Name": result.Name = unescapeNewLines(value); break;
					case "IsExecuted": result.IsExecuted = bool.Parse(value); break;
					case "IsSuccess": result.IsSuccess = bool.Parse(value); break;
					case "IsFailure": result.IsFailure = bool.Parse(value); break;
					case "Message": result.Message = unescapeNewLines(value); break;
					case "StackTrace": result.StackTrace = unescapeNewLines(value); break;
					case "TestRunner": result.TestRunner = unescapeNewLines(value); break;
				}
			}
			return result;
		}

		private static string escapeNewLines(string str)
		{
			// Replaces line breaks so that a multi-line message or stack trace stays on the single
			// line the reader expects, and ampersands so that a value can't end its field early.
			return str.Replace(Environment.NewLine, "<<<NewLine>>>").Replace("&", "<<<Ampersand>>>");
		}

		private static string unescapeNewLines(string line)
		{
			return line.Replace("<<<NewLine>>>", Environment.NewLine).Replace("<<<Ampersand>>>", "&");
		}
	}
}
