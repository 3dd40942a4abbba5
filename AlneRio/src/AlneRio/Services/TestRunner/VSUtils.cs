/*
 * Turns .NET stack trace lines into the Visual Studio "file(line,0): at method" form so the output
 * window can link them. A StackFrameParser, built from a localized "at" word and "in file:line"
 * pattern, matches each line against two regexes and produces a StackFrame. It then checks that
 * the file exists on disk and can shorten its path against base directories. Provider caches one
 * parser in a static field, filling its words from the runtime's resources by reflection.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace AlneRio.Services.TestRunner
{
	public class VSUtils
	{
		private const string defaultWordAt = "at";
		private const string defaultWordsInLine = "in {0}:line {1}";
		private const string frenchWordAt = "à";
		private const string frenchWordsInLine = "dans {0}:ligne {1}";
		
		private static StackFrameParser provider;

		/// <summary>
		/// Builds a new parser from the given words; the cached Provider is left as it is.
		/// </summary>
		public static StackFrameParser CreateProvider(string wordAt, string wordsInLine)
		{
			return new StackFrameParser(wordAt, wordsInLine);
		}

		public static StackFrameParser Provider
		{
			/// <summary>
			/// Creates stack frame provider for current culture. 
			/// If GetResourceString not available defaults to English words.
			/// </summary>
			get
			{
				// The first access builds the parser, and every later access returns that same
				// instance.
				if (provider == null)
				{
					string wordAt = null;
					string wordsInLine = null;
					// Looks up a non-public static Environment method taking one string by
					// reflection; when the runtime has no such method, both words stay null and
					// fall back to English.
					MethodInfo getResourceString = typeof(Environment).GetMethod(
						"GetResourceString", BindingFlags.NonPublic | BindingFlags.Static,
						null, new Type[] { typeof(string) }, null);
					
					if (getResourceString != null)
					{
						wordAt = (string) getResourceString.Invoke(null, new object[] { "Word_At" });
						wordsInLine = (string) getResourceString.Invoke(null, new object[] { "StackTrace_InFileLineNumber" });
					}
					
					// A resource lookup that returns its own key is treated the same as a missing
					// one.
					if (wordAt == null || wordAt == "Word_At")
						wordAt = defaultWordAt;

					if (wordsInLine == null || wordsInLine == "StackTrace_InFileLineNumber")
						wordsInLine = defaultWordsInLine;
					
					provider = new StackFrameParser(wordAt, wordsInLine);
				}
				
				return provider;
			}
		}

		public class StackFrameParser
		{
			private string wordAt;
			private Regex frameWithFileInfoRegex;
			private Regex frameWithoutFileInfoRegex;

			public StackFrameParser(string wordAt, string wordsInLine)
			{
				// The alternation always accepts the English and French "at" as well as the given
				// word: "at" gives "at|à", and another word w gives "w|at|à".
				string wordAtAlternation = wordAt;
				if (wordAtAlternation != defaultWordAt)
					wordAtAlternation += "|" + defaultWordAt;
				wordAtAlternation += "|" + frenchWordAt;
				// methodName cannot contain a backslash, which keeps a backslashed file path out
				// of the method name.
				string noFileInfoFragment = String.Format(@"(\s*({0})) (?<methodName>[^\\]+)", wordAtAlternation);
				frameWithoutFileInfoRegex = new Regex("^" + noFileInfoFragment + "$");

				string fileInfoAlternation = "(" + wordsInLine + ")";
				if (wordsInLine != defaultWordsInLine)
					fileInfoAlternation += "|(" + defaultWordsInLine + ")";
				// The last alternative accepts "in file:123" with an optional trailing space, a
				// form without the word "line".
				fileInfoAlternation += "|(" + frenchWordsInLine + ")|(in {0}:{1} ?)";

				// The {0} and {1} placeholders in every alternative become the fileName and
				// lineNumber groups.
				fileInfoAlternation = String.Format(
					fileInfoAlternation, "(?<fileName>.+)", @"(?<lineNumber>\d+)");
				string regexStringWithFileInfo = noFileInfoFragment + " (" + fileInfoAlternation + ")";
				frameWithFileInfoRegex = new Regex("^" + regexStringWithFileInfo + "$");

				this.wordAt = wordAt;
			}

			/// <summary>
			/// Method that translates .Net stack frame into the following format for Visual Studio.NET:
			/// drive:\path\to\file.cs(123,0): [wordAt] methodName formatted stack frames so they can be hot-linked.
			/// </summary>
			/// <param name="line">Stack frame in which to look for the full or shortened file path to make
			/// it a hot-link. Stack frames in the following forms can be accepted:
			/// [wordAt] methodName in drive:\path\to\file.cs:line 123
			/// [wordAt] methodName</param>
			public string GetVisualStudioStackFrame(string line)
			{
				// No base directories are passed, so paths are never shortened; the existence flag
				// and the frame are discarded.
				bool fileExists;
				StackFrame stackFrame;
				return GetVisualStudioStackFrame(line, null, out fileExists, out stackFrame);
			}

			public string GetVisualStudioStackFrame(
				string line, string[] baseDirs, out bool fileExists, out StackFrame stackFrame)
			{
				// A line that matches neither regex comes back unchanged, with a null frame and
				// fileExists false.
				stackFrame = GetStackFrame(line);
				if (stackFrame == null)
				{
					fileExists = false;
					return line;
				}
				string file = stackFrame.FileName;
				if (file != null) // (a case with no file)
				{
					// A frame whose file is not on disk loses its file part and prints as "at
					// method", with no link.
					fileExists = Utilities.FileExists(file);
					if (fileExists)
					{
						if (baseDirs != null)
							file = tryShortenFileName(baseDirs, file);
						
						return formatStackFrame(stackFrame.MethodName, file, stackFrame.LineNumber);
					}
				}
				fileExists = false;
				return formatStackFrame(stackFrame.MethodName);
			}

			private string formatStackFrame(string methodName, string fileName, int lineNumber)
			{
				// Output always uses this parser's wordAt, whatever word the input line used.
				return String.Format(@"{2}({3},0): {0} {1}", wordAt, methodName, fileName, lineNumber);
			}

			private string formatStackFrame(string methodName)
			{
				return String.Format(@"{0} {1}", wordAt, methodName);
			}

			private string tryShortenFileName(string[] baseDirs, string file)
			{
				// Only the first base directory that prefixes the file, compared
				// case-insensitively, is tried; if its relative path is not unique, the full path
				// is kept.
				foreach (string baseDir in baseDirs)
				{
					string baseDirWithSeparator = baseDir;
					// Appending the separator stops "D:\w" from matching "D:\work\x.cs".
					if (!baseDirWithSeparator.EndsWith(Path.DirectorySeparatorChar + ""))
						baseDirWithSeparator += Path.DirectorySeparatorChar;

					if (file.ToLower(CultureInfo.InvariantCulture).StartsWith(
						baseDirWithSeparator.ToLower(CultureInfo.InvariantCulture)))
					{
						string candidateName = file.Substring(baseDirWithSeparator.Length);
						// Example: with bases D:\a and D:\b, the file D:\a\x.cs becomes "x.cs"
						// only when D:\b\x.cs is absent.
						if (isUnique(baseDirs, candidateName))
							return candidateName;
						break;
					}
				}
				return file;
			}

			private static bool isUnique(string[] baseDirs, string path)
			{
				// Counts the base directories that hold the path and returns true only for exactly
				// one, so zero or several matches count as ambiguous.
				int count = 0;
				foreach (string dir in baseDirs)
				{
					string combined = Path.Combine(dir, path);
					if (Utilities.FileExists(combined))
						++count;
				}
				return count == 1;
			}

			public StackFrame GetStackFrame(string line)
			{
				Match match = frameWithFileInfoRegex.Match(line);
				if (match.Success)
				{ // The frame contains method name, file name and line number.
					string methodName = match.Groups["methodName"].Value;

					string fileName = match.Groups["fileName"].Value;
					int lineNumber = Int32.Parse(match.Groups["lineNumber"].Value);
					return new StackFrame(methodName, fileName, lineNumber);
				}
				else
				{
					match = frameWithoutFileInfoRegex.Match(line);
					if (match.Success)
					{ // The frame contains just the method name.
						string methodName = match.Groups["methodName"].Value;
						
						return new StackFrame(methodName);
					}
				}
				return null;
			}
		}

		public class Utilities
		{
			/// <summary>
			/// Convenience method to isolate external dependency for testing/mocking.
			/// </summary>
			public static bool FileExists(string path)
			{
				return File.Exists(path);
			}
		}

		public class StackFrame
		{
			private string methodName;
			private string fileName;
			private int lineNumber;

			public StackFrame(string methodName)
				: this(methodName, null, 0)
			{ }

			public StackFrame(string methodName, string fileName, int lineNumber)
			{
				this.methodName = methodName;
				this.fileName = fileName;
				this.lineNumber = lineNumber;
			}

			public string MethodName
			{
				get { return methodName; }
			}

			public string FileName
			{
				get { return fileName; }
			}

			public int LineNumber
			{
				get { return lineNumber; }
			}
		}				
	}
}
