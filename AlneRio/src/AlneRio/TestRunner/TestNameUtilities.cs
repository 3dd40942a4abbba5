using System;

namespace AlneRio.TestRunner {
	/// <summary>
	/// Turns the name a test runner gives a test back into a cref, so the test can be found in code.
	/// </summary>
	public class TestNameUtilities {
		/// <summary>
		/// A name that is already a cref ("M:Ns.Fixture.Test", "T:Ns.Fixture") is returned as it is.
		/// Any other name ("Ns.Fixture.Test", "Ns.Outer+Fixture.Test", "Ns.Fixture.Test(1,2)" for a
		/// data row) names a method: the argument values are dropped, a nested type's '+' becomes '.'
		/// and "M:" is put in front.
		/// </summary>
		public static string ToCref(string testName) {
			if (testName == null) return null;
			if (testName.Length > 2 && testName[1] == ':') return testName;

			string name = testName;
			int argumentsStart = name.IndexOf('(');
			if (argumentsStart != -1)
				name = name.Substring(0, argumentsStart);
			name = name.Replace('+', '.');

			return "M:" + name.Trim();
		}
	}
}
