using System;
using System.IO;
using AlneRio.Services;
using DevEnv;
using EnvDTE;
using Xunit;

namespace AlneRio.Tests.DevEnv
{
	/// <summary>The add-in's TestTargetService on the README's example solution, opened in the stand-in IDE.</summary>
	public class ExampleSolutionTests : IDisposable
	{
		static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "example"));

		private readonly IdeText output = new IdeText();
		private readonly string setupState = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.DevEnv-" + Guid.NewGuid() + ".txt");
		private readonly Shell shell;
		private readonly TestTargetService testTargets;

		public ExampleSolutionTests()
		{
			Ide ide = new Ide(TextWriter.Synchronized(output));
			ide.OpenSolution(Path.Combine(Example, "Example.sln"));
			shell = new Shell(ide, setupState);
			shell.LoadAddIns(new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlneRio.AddIn") });
			testTargets = (TestTargetService) ((IServiceProvider) ide.AddIns[0].Object).GetService(typeof(TestTargetService));
		}

		public void Dispose()
		{
			shell.Quit();
			File.Delete(setupState);
		}

		private TestTarget[] findTargets()
		{
			return testTargets.FindTestTargets(shell.Ide.ActiveWindow.Type);
		}

		[Theory]
		[InlineData("CalculatorTests/CalculatorTests.cs 10 5", "M:Example.CalculatorTests.AddsTwoNumbers")]
		[InlineData("Calculator/Calculator.cs 13 4", "M:Example.Calculator.Square(System.Int32)")]
		[InlineData("CalculatorTests/CalculatorTests.cs 7 2", "T:Example.CalculatorTests")]
		public void Document_TheTargetIsTheCodeElementAtTheCaret(string open, string cref)
		{
			shell.Execute("open " + open);

			TestTarget target = Assert.Single(findTargets());
			Assert.Equal(cref, target.Cref);
			string project = open.Split('/')[0];
			Assert.Equal(Path.Combine(Example, project, "bin", "Debug", "net48", project + ".dll"), target.GetAssemblyPath());
		}

		[Fact]
		public void SolutionExplorer_AProjectIsTargetedWholeAndAFileByItsFirstClass()
		{
			shell.Execute("select Calculator");
			TestTarget project = Assert.Single(findTargets());
			Assert.Equal("Calculator", project.Project.Name);
			Assert.Null(project.Cref);

			shell.Execute("select Example\\CalculatorTests\\CalculatorTests.cs");
			TestTarget file = Assert.Single(findTargets());
			Assert.Equal("T:Example.CalculatorTests", file.Cref);
			Assert.Equal(Path.Combine(Example, "CalculatorTests", "bin", "Debug", "net48", "CalculatorTests.dll"), file.GetAssemblyPath());
		}
	}
}
