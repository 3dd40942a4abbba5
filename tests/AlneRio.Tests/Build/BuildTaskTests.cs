using AlneRio.Services.Build;
using Xunit;

namespace AlneRio.Tests.Build
{
	// The MSBuild builder turns the compiler's lines into task items with file and line.
	public class BuildTaskTests
	{
		[Fact]
		public void CompilerErrorLineGivesFileLineColumnAndCode()
		{
			BuildTask task = BuildTask.TryParse(@"  /src/Calc/Calculator.cs(12,5): error CS1002: ; expected");

			Assert.Equal("/src/Calc/Calculator.cs", task.File);
			Assert.Equal(12, task.Line);
			Assert.Equal(5, task.Column);
			Assert.Equal("error", task.Type);
			Assert.Equal("CS1002", task.Code);
			Assert.Equal("; expected", task.Description);
		}

		[Fact]
		public void OtherOutputIsNoTask()
		{
			Assert.Null(BuildTask.TryParse("Build started 18/12/2026 11:00:00."));
		}
	}
}
