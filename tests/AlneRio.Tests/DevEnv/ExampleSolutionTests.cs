/*
 * Opens the example solution, or a small generated 'Shapes' solution, in an Ide under a Shell with
 * the add-in loaded. It then asks TestTargetService for the targets of the active window after
 * 'open' or 'select' shell commands. The assertions check each target's documentation ID (Cref)
 * and the project's output assembly under bin/Debug/net48. Dispose quits the shell and deletes the
 * setup-state file and any generated solution folder.
 */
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
			// AddIns[0] is the only add-in loaded, and its object serves as the IServiceProvider
			// for TestTargetService.
			testTargets = (TestTargetService) ((IServiceProvider) ide.AddIns[0].Object).GetService(typeof(TestTargetService));
		}

		/// <summary>
		/// The folder is unique per test instance and is created only when openShapes runs, so
		/// Dispose checks that it exists before deleting it.
		/// </summary>
		private readonly string shapes = Path.Combine(Path.GetTempPath(), "AlneRio.Tests.Shapes-" + Guid.NewGuid());

		public void Dispose()
		{
			shell.Quit();
			File.Delete(setupState);
			if (Directory.Exists(shapes)) Directory.Delete(shapes, true);
		}

		/// <summary>Opens instead a solution 'Shapes' of one project written here: its files as pairs of path and text.</summary>
		private void openShapes(params string[] files)
		{
			Directory.CreateDirectory(shapes);
			// This writes a one-project solution. The project file is an empty SDK-style project
			// and lists no items.
			File.WriteAllText(Path.Combine(shapes, "Shapes.sln"), "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Shapes\", \"Shapes.csproj\", \"{5A1C2B3D-4E5F-4A6B-8C7D-9E0F1A2B3C4D}\"\nEndProject\n");
			File.WriteAllText(Path.Combine(shapes, "Shapes.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
			// Files come in pairs of path and text. For example "Outer/Inner/Circle.cs" first
			// creates Outer/Inner under the shapes folder.
			for (int i = 0; i < files.Length; i += 2)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(shapes, files[i])));
				File.WriteAllText(Path.Combine(shapes, files[i]), files[i + 1]);
			}
			// Opening Shapes replaces the example solution opened in the constructor.
			shell.Ide.OpenSolution(Path.Combine(shapes, "Shapes.sln"));
		}

		private TestTarget[] findTargets()
		{
			// The targets depend on which kind of window is active: a code document or the
			// solution explorer.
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
			// The project is the folder before the first '/'; for example "CalculatorTests" gives
			// .../CalculatorTests/bin/Debug/net48/CalculatorTests.dll.
			string project = open.Split('/')[0];
			Assert.Equal(Path.Combine(Example, project, "bin", "Debug", "net48", project + ".dll"), target.GetAssemblyPath());
		}

		[Fact]
		public void SolutionExplorer_AProjectIsTargetedWholeAndAFileByItsFirstClass()
		{
			shell.Execute("select Calculator");
			TestTarget project = Assert.Single(findTargets());
			Assert.Equal("Calculator", project.Project.Name);
			// A project targeted whole has no Cref.
			Assert.Null(project.Cref);

			shell.Execute("select Example\\CalculatorTests\\CalculatorTests.cs");
			TestTarget file = Assert.Single(findTargets());
			Assert.Equal("T:Example.CalculatorTests", file.Cref);
			Assert.Equal(Path.Combine(Example, "CalculatorTests", "bin", "Debug", "net48", "CalculatorTests.dll"), file.GetAssemblyPath());
		}

		[Fact]
		public void SolutionExplorer_AFolderHoldingOnlyAFolderIsTargetedByThatFoldersNamespace()
		{
			openShapes("Outer/Inner/Circle.cs", "namespace Shapes.Outer.Inner\n{\n\tpublic class Circle\n\t{\n\t}\n}\n",
				"Square.cs", "namespace Shapes.Outer\n{\n\tpublic class Square\n\t{\n\t}\n}\n");
			// The selected path is solution, then project, then folder. Outer holds only the Inner
			// folder, because Square.cs sits at the project root even though it declares namespace
			// Shapes.Outer.
			shell.Execute("select Shapes\\Shapes\\Outer");

			Assert.Equal("N:Shapes.Outer.Inner", Assert.Single(findTargets()).Cref);
		}

		/// <summary>
		/// The cases follow the documentation-ID format: '#' replaces the dots of an explicit
		/// interface member, ``2 counts method type parameters and ``0/``1 refer to them, and '~'
		/// appends a conversion's return type.
		/// </summary>
		[Theory]
		[InlineData("6 5", "M:Shapes.Circle.Shapes#IShape#Area")]
		[InlineData("7 5", "M:Shapes.Circle.Swap``2(``0,``1)")]
		[InlineData("8 5", "M:Shapes.Circle.op_Implicit(Shapes.Circle)~System.Double")]
		public void Document_ExplicitImplementationsGenericMethodsAndConversionsGetTheirDocumentationNames(string at, string cref)
		{
			openShapes("Circle.cs", "namespace Shapes\n{\n\tpublic interface IShape { double Area(); }\n\tpublic class Circle : IShape\n\t{\n" +
				"\t\tdouble Shapes.IShape.Area() { return 0; }\n" +
				"\t\tpublic void Swap<T1, T2>(T1 a, T2 b) { }\n" +
				"\t\tpublic static implicit operator double(Circle c) { return 0; }\n\t}\n}\n");
			shell.Execute("open Circle.cs " + at);

			Assert.Equal(cref, Assert.Single(findTargets()).Cref);
		}

		[Fact]
		public void APropertyThatIsNotAStringReadsAsNull()
		{
			shell.Execute("select Calculator");
			Properties properties = Assert.Single(findTargets()).Project.ConfigurationManager.ActiveConfiguration.Properties;
			// GetPropertyString is reached by reflection in the assembly that holds TestTarget.
			// OutputPath holds a string, and EnableUnmanagedDebugging holds a value that is not a
			// string.
			System.Reflection.MethodInfo getPropertyString = typeof(TestTarget).Assembly.GetType("TortaTec.EnvDte.PropertyUtils", true).GetMethod("GetPropertyString");

			Assert.NotNull(getPropertyString.Invoke(null, new object[] { properties, "OutputPath" }));
			Assert.Null(getPropertyString.Invoke(null, new object[] { properties, "EnableUnmanagedDebugging" }));
		}
	}
}
