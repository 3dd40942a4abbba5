using System.IO;
using Xunit;

namespace AlneRio.Tests.Silverlight
{
	/// <summary>SilverlightExecute.TestRunner.exe &lt;assembly&gt; &lt;cref&gt; and SilverlightExecute.exe &lt;exe&gt; [args].</summary>
	public class ProgramTests
	{
		[Fact]
		public void UsageErrors()
		{
			string registry = Programs.Registry("4.0.60310.0"), output;
			Assert.Equal(1, Programs.Run(Programs.TestRunnerExe, registry, out output, "Tests.dll"));
			Assert.Equal("Please specify a .NET assembly and cref.", output);
			Assert.Equal(1, Programs.Run(Programs.ExecuteExe, registry, out output));
			Assert.Equal("Please specify a .NET executable file.", output);
		}

		[Fact]
		public void NoSilverlightRegistered()
		{
			string output;
			Assert.Equal(1, Programs.Run(Programs.TestRunnerExe, Programs.Registry(null), out output, ProxyApplicationTests.ExampleFile, "M:A.B"));
			Assert.Equal("Couldn't find Silverlight version", output);
		}

		[Fact]
		public void ExecutePacksTheProgramBesideIt()
		{
			string exe = Path.Combine(Programs.NewFolder(), "SilverlightExample.exe");
			File.Copy(ProxyApplicationTests.ExampleFile, exe);
			string xap = Programs.RunToXap(Programs.ExecuteExe, Programs.Registry("4.0.60310.0"), exe, "a", "b");
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xap), "Default.html")));
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xap), "Silverlight.js")));
		}
	}
}
