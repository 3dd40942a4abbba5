/*
 * Runs the add-in's navigation commands in a Shell over a private copy of the example solution and
 * reads the results from the text the Ide writes. The output carries 'Document:' lines for opened
 * files, 'Editor:' lines with a (line,column) caret, and 'Status:' messages. The constructor
 * copies the solution without its bin and obj folders. A test may add class files to the copy and
 * then call start, which opens the solution, loads the add-in and runs the shell commands in
 * order. Dispose quits the shell if one was started and deletes the copy and its setup-state file.
 */
using System;
using System.IO;
using AlneRio.Services;
using DevEnv;
using Xunit;

namespace AlneRio.Tests.GoTo
{
	/// <summary>
	/// Go To Test/Code, Go To cref and a skipped test's task as devenv runs them: the add-in loaded from its .AddIn and
	/// config, on a copy of the README's example solution (files added for a case go to the copy only).
	/// </summary>
	public class GoToTests : IDisposable
	{
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		static readonly string Example = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "example"));

		private readonly IdeText output = new IdeText();
		private readonly string copy = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.GoTo-" + Guid.NewGuid());
		private Shell shell;

		public GoToTests()
		{
			foreach (string file in Directory.GetFiles(Example, "*", SearchOption.AllDirectories))
			{
				// The + 1 skips the separator after the Example folder, leaving a path relative to
				// it.
				string relative = file.Substring(Example.Length + 1);
				// Build output is skipped so the copy holds only sources and solution files.
				if (relative.Contains("obj" + Path.DirectorySeparatorChar) || relative.Contains("bin" + Path.DirectorySeparatorChar)) continue;
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, relative)));
				File.Copy(file, Path.Combine(copy, relative));
			}
		}

		public void Dispose()
		{
			if (shell != null) shell.Quit();
			// The setup-state file is the copy's path plus ".txt", beside the folder rather than
			// inside it, so it needs its own delete.
			File.Delete(copy + ".txt");
			Directory.Delete(copy, true);
		}

		/// <summary>Adds a class file to the copy (before the solution opens), relative to the solution's folder.</summary>
		private void addClass(string relative, string name)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, relative)));
			File.WriteAllText(Path.Combine(copy, relative), "namespace Example\n{\n\tpublic class " + name + "\n\t{\n\t}\n}\n");
		}

		private void start(params string[] commands)
		{
			// global:: selects the root DevEnv namespace, which AlneRio.Tests.DevEnv would
			// otherwise hide inside AlneRio.Tests.
			global::DevEnv.Ide ide = new global::DevEnv.Ide(TextWriter.Synchronized(output));
			ide.OpenSolution(Path.Combine(copy, "Example.sln"));
			shell = new Shell(ide, copy + ".txt");
			shell.LoadAddIns(new string[] { Path.Combine(Bin, "AlneRio.AddIn") });
			// Commands run in order, so an "open" must come before an "exec" that needs a
			// document.
			foreach (string command in commands) shell.Execute(command);
		}

		private string file(string relative)
		{
			// Forward slashes become the platform separator so expected paths match what the IDE
			// writes.
			return Path.Combine(copy, relative.Replace('/', Path.DirectorySeparatorChar));
		}

		private string lastDocument()
		{
			string text = output.ToString();
			int at = text.LastIndexOf("Document: ", StringComparison.Ordinal);
			// Only the most recent "Document: " line counts; the path runs to that line's end,
			// minus any '\r'. For example "Document: /tmp/c/Calculator/Calculator.cs\n" gives
			// /tmp/c/Calculator/Calculator.cs, and output with no such line gives null.
			return at < 0 ? null : text.Substring(at + "Document: ".Length).Split('\n')[0].TrimEnd('\r');
		}

		[Fact]
		public void GoToAssociatedCode_FromTheClassOpensItsTestClass_AndBack()
		{
			start("open Calculator/Calculator.cs 5 3", "exec AlneRio.AlneRioAddIn.GoToAssociatedCode");
			Assert.Equal(file("CalculatorTests/CalculatorTests.cs"), lastDocument());

			shell.Execute("exec AlneRio.AlneRioAddIn.GoToAssociatedCode");
			Assert.Equal(file("Calculator/Calculator.cs"), lastDocument());
		}

		[Fact]
		public void GoToAssociatedCode_WithoutATestClassSaysSo()
		{
			addClass("Calculator/Adder.cs", "Adder");
			start("open Calculator/Adder.cs 3 3", "exec AlneRio.AlneRioAddIn.GoToAssociatedCode");

			// Only the start of the status message is matched.
			Assert.Contains("Status: Couldn't find associated test source file. Test file names must end with 'Tests', ", output.ToString());
			Assert.Equal(file("Calculator/Adder.cs"), lastDocument());
		}

		[Fact]
		public void GoToAssociatedCode_WithNoDocumentOpenIsUnavailable()
		{
			// No "open" runs first, so no document is active.
			start("exec AlneRio.AlneRioAddIn.GoToAssociatedCode");

			Assert.Contains("GoToAssociatedCode' is not available", output.ToString());
		}

		[Fact]
		public void GoToAssociatedCode_PrefersTheTestInTheSameFolder()
		{
			// Two candidate tests exist: CalculatorTests/CircleTests.cs and
			// CalculatorTests/Shapes/CircleTests.cs. The expected one mirrors Circle's Shapes
			// folder, and neither the other path nor an ambiguity message may appear.
			addClass("Calculator/Shapes/Circle.cs", "Circle");
			addClass("CalculatorTests/CircleTests.cs", "CircleTests");
			addClass("CalculatorTests/Shapes/CircleTests.cs", "CircleTests2");
			start("open Calculator/Shapes/Circle.cs 3 3", "exec AlneRio.AlneRioAddIn.GoToAssociatedCode");

			Assert.Equal(file("CalculatorTests/Shapes/CircleTests.cs"), lastDocument());
			Assert.DoesNotContain("CalculatorTests" + Path.DirectorySeparatorChar + "CircleTests.cs", output.ToString());
			Assert.DoesNotContain("Multiple source files", output.ToString());
		}

		[Theory]
		[InlineData("M:Example.Calculator.Square(System.Int32)", "(11,14)")]
		[InlineData("T:Example.Calculator", "(4,15)")]
		public void GoToCref_MovesTheCaretToTheDeclaration(string cref, string position)
		{
			// The cref goes as the command's argument, and position is the (line,column) the caret
			// should reach in Calculator.cs.
			start("open CalculatorTests/CalculatorTests.cs 10 5", "exec AlneRio.AlneRioAddIn.GoToCref " + cref);

			Assert.Contains("Editor: " + file("Calculator/Calculator.cs") + position, output.ToString());
		}

		[Fact]
		public void GoToCref_AnUnknownCrefIsReported()
		{
			start("exec AlneRio.AlneRioAddIn.GoToCref M:Example.Calculator.Square(System.String)");

			Assert.Contains("Couldn't find cref 'M:Example.Calculator.Square(System.String)' in 'Example' solution.", output.ToString());
			// The absence of any "Editor: " line shows that the caret was not moved.
			Assert.DoesNotContain("Editor: ", output.ToString());
		}

		/// <summary>
		/// Runner test names come with or without an argument list such as "(3)". The expected
		/// position ends after the line number, so only the line is checked.
		/// </summary>
		[Theory]
		[InlineData("Example.CalculatorTests.SquaresANumber", "CalculatorTests/CalculatorTests.cs(15,")]
		[InlineData("Example.Calculator.Square(3)", "Calculator/Calculator.cs(11,")]
		public void NavigatingASkippedTestsTask_ByTheRunnersTestName_OpensTheTest(string testName, string position)
		{
			start();
			TaskListService taskList = (TaskListService) ((IServiceProvider) shell.Ide.AddIns[0].Object).GetService(typeof(TaskListService));
			taskList.Add("Skipped", testName);

			// The task just added is the only one, and "navigate 1" opens it.
			shell.Execute("navigate 1");

			Assert.Contains("Editor: " + file(position), output.ToString());
		}

		[Fact]
		public void NavigatingATaskOfAnUnknownTest_SaysSo()
		{
			start();
			TaskListService taskList = (TaskListService) ((IServiceProvider) shell.Ide.AddIns[0].Object).GetService(typeof(TaskListService));
			taskList.Add("Skipped", "Example.CalculatorTests.Gone");

			shell.Execute("navigate 1");

			// The status message shows the test name turned into an M: documentation ID.
			Assert.Contains("Status: Couldn't find 'M:Example.CalculatorTests.Gone'", output.ToString());
			Assert.DoesNotContain("Editor: ", output.ToString());
		}
	}
}
