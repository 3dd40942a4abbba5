/*
 * Parses one line of compiler output of the form File(line,col): error|warning code: text into an
 * immutable BuildTask whose read-only properties expose each part. TryParse returns null for any
 * other line, so callers can treat the line as plain text.
 */
using System;
using System.Text.RegularExpressions;

namespace AlneRio.Services.Build
{
	public class BuildTask
	{
		private static readonly Regex regex = new Regex(
			// File(line, col): (error, warning) (code): (description)
			@"^(\s*)" +
			@"(?<file>[^(]+)" + @"[(]" +
				@"(?<line>[0-9]+)" + @"[,]" +
				@"(?<column>[0-9]+)" +
			@"[)]:" + @"[ ]" +
			@"(?<type>error|warning)" + @"[ ]" +
			@"(?<code>[^:]+)" + @"[:]" + @"[ ]" +
			@"(?<description>[^\r\n]*)"
			);

		private string file;
		private int line;
		private int column;
		private string type;
		private string code;
		private string description;

		/// <summary>
		/// Returns null when the line does not match. The numeric groups hold digits only, so
		/// int.Parse receives no signs or letters.
		/// </summary>
		public static BuildTask TryParse(string text)
		{
			Match match = regex.Match(text);
			if (!match.Success)
				return null;

			string file = match.Groups["file"].Value;
			int line = int.Parse(match.Groups["line"].Value);
			int column = int.Parse(match.Groups["column"].Value);
			string type = match.Groups["type"].Value;
			string code = match.Groups["code"].Value;
			string description = match.Groups["description"].Value;
			return new BuildTask(file, line, column, type, code, description);
		}

		public BuildTask(
			string file, int line, int column, string type, string code, string description)
		{
			this.file = file;
			this.line = line;
			this.column = column;
			this.type = type;
			this.code = code;
			this.description = description;
		}

		public string File
		{
			get { return this.file; }
		}

		public int Line
		{
			get { return this.line; }
		}

		public int Column
		{
			get { return this.column; }
		}

		public string Type
		{
			get { return this.type; }
		}

		public string Code
		{
			get { return this.code; }
		}

		public string Description
		{
			get { return this.description; }
		}
	}
}
