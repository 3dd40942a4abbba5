/*
 * Builds an XML documentation member ID for the code at a text point, using text searches rather
 * than a code model, and returns null for any other project item kind. findModuleName finds the
 * module header from the start of the point's parent. isBetweenMembers detects a blank gap.
 * findMemberName searches back for the nearest let or type definition.
 */
namespace TortaTec.Xml.Documentation {
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using EnvDTE;

public class TextPointUtilities {
	public static string GetNameForMember(ProjectItem projectItem, TextPoint textPoint) {
		// The kind is lower-cased with the invariant culture, so the case label must be written in
		// lower case to match.
		switch(projectItem.Kind.ToLower(CultureInfo.InvariantCulture)) {
		case "{6bb5f8ee-4483-11d3-8bcf-00c04f8ec28c}":
			return getNameForMemberFSharp(projectItem, textPoint);
		}
		return null;
	}

	private static string getNameForMemberFSharp(ProjectItem projectItem, TextPoint textPoint) {
		string moduleName = findModuleName(textPoint);
		// With no module header, the module name comes from the file name; for example, an item
		// named Util.fs gives Util.
		if(moduleName == null) moduleName = Path.GetFileNameWithoutExtension(projectItem.Name);

		if(isBetweenMembers(textPoint)) {
			return "T:" + moduleName;
		} else {
			string memberType;
			string memberName;
			string parameters;
			findMemberName(textPoint, out memberType, out memberName, out parameters);

			switch(memberType) {
			case null:
				return "T:" + moduleName;
			case "let":
				// Nothing between the name and = gives a property. A parameter list of only ()
				// gives a method; for example, "let run () =" gives M:Mod.run. Any other parameter
				// list gives null.
				if(parameters == "") return "P:" + moduleName + "." + memberName;
				if(parameters.StartsWith("(") && parameters.EndsWith(")")) {
					string arguments = parameters.Substring(1, parameters.Length - 2).Trim();
					if(arguments == "") return "M:" + moduleName + "." + memberName;
				}
				// ignore for now
				return null;
			case "type":
				return "T:" + moduleName + "." + memberName;
			default:
				throw new Exception("Unknown member type '" + memberType + "'");
			}
		}
	}

	private static void findMemberName(TextPoint textPoint, out string memberType, out string memberName, out string parameters) {
		EditPoint editPoint = textPoint.CreateEditPoint();
		editPoint.EndOfLine();

		EditPoint matchStart = null;
		TextRanges tags = null;
		int findOptions = (int)vsFindOptions.vsFindOptionsBackwards + (int)vsFindOptions.vsFindOptionsRegularExpression;
		// The search runs backwards from the end of the current line. Group 3 is a plain or
		// double-backtick name, and group 6 is the text before =, which is read as the parameters.
		string namePattern = "^(let|type)[ \\t]+(rec[ \\t]+)*(([a-zA-Z0-9_]+)|(``[^\\n\\t`]+``))([^=]*)[=]";
		if(!editPoint.FindPattern(namePattern, findOptions, ref matchStart, ref tags)) {
			memberType = null;
			memberName = null;
			parameters = null;
		} else {
			string matchText = editPoint.GetText(matchStart);
			Match m = Regex.Match(matchText, namePattern);
			memberType = m.Groups[1].Value;
			memberName = m.Groups[3].Value.Trim('`');
			parameters = m.Groups[6].Value.Trim();
		}
	}

	private static bool isBetweenMembers(TextPoint textPoint) {
		EditPoint search = textPoint.CreateEditPoint();
		search.EndOfLine();
		EditPoint matchStart = null;
		TextRanges tags = null;
		int findOptions = (int)vsFindOptions.vsFindOptionsRegularExpression;
		string namePattern = "^[^ \\t]";
		// The next line that starts with a non-blank character, or the end of the document, bounds
		// the gap. The point is between members when only whitespace lies between its line start
		// and that bound.
		if(!search.FindPattern(namePattern, findOptions, ref matchStart, ref tags))
			search.EndOfDocument();

		EditPoint startOfLine = textPoint.CreateEditPoint();
		startOfLine.StartOfLine();
		string contents = startOfLine.GetText(search);
		contents = contents.Trim();
		if(contents == "") return true;
		return false;
	}

	private static string findModuleName(TextPoint textPoint) {
		TextPoint moduleDefinitionStart = textPoint.Parent.StartPoint;
		EditPoint editPoint = moduleDefinitionStart.CreateEditPoint();

		EditPoint matchStart = null;
		TextRanges tags = null;
		int findOptions = (int)vsFindOptions.vsFindOptionsRegularExpression;
		string namePattern = "^module[ \\t]+((([a-zA-Z0-9_]+)|(``[^\\n\\t`]+``)|([.]))+)";
		if(!editPoint.FindPattern(namePattern, findOptions, ref matchStart, ref tags)) return null;

		string matchText = editPoint.GetText(matchStart);
		Match m = Regex.Match(matchText, namePattern);
		// Double backticks are removed, so ``My Mod`` becomes My Mod.
		return m.Groups[1].Value.Replace("``", "");
	}
}
}
