/*
 * One .xap is built lazily by running the TestRunner program on a copy of SilverlightExample, and
 * every test shares it. One test opens the .xap as a zip and reads its manifest. The others call
 * the proxy application's methods through SilverlightPlugin, with the console's out and error
 * streams swapped for in-memory writers. Each of those tests checks the int the call returns and
 * the text captured on the two streams.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Hosting;
using System.Xml;
using SilverlightExecute.TestRunner;
using Xunit;

namespace AlneRio.Tests.Silverlight
{
	/// <summary>
	/// The .xap as SilverlightExecute.TestRunner.exe packs it beside the test program (its embedded proxy application and
	/// the program), run by the Silverlight plug-in stand-in and called as Default.html's functions call it.
	/// </summary>
	public class ProxyApplicationTests
	{
		internal static readonly string ExampleFile = Path.GetFullPath(Path.Combine(
			Path.GetDirectoryName(Programs.TestRunnerExe), "../../SilverlightExample/bin/SilverlightExample.exe"));
		/// <summary>
		/// The example's full assembly name is the first argument of every proxy call below.
		/// </summary>
		private static readonly string exampleName = AssemblyName.GetAssemblyName(ExampleFile).ToString();
		/// <summary>
		/// Lazy builds the .xap on first use only, so the program runs once for all tests in this
		/// class.
		/// </summary>
		private static readonly Lazy<string> xapFile = new Lazy<string>(buildXap);

		private static string buildXap()
		{
			string assemblyFile = Path.Combine(Programs.NewFolder(), "SilverlightExample.exe");
			File.Copy(ExampleFile, assemblyFile);
			// The cref names Add; the build step stops once the .xap exists, so the cref doesn't
			// decide what the later calls run.
			return Programs.RunToXap(Programs.TestRunnerExe, Programs.Registry("4.0.60310.0"), assemblyFile, "M:SilverlightExample.Example.Add");
		}

		/// <summary>
		/// output[0] receives standard output and output[1] standard error, both trimmed; the
		/// finally block fills them and restores the real console even when Invoke throws.
		/// </summary>
		private static int call(string method, string[] output, params object[] args)
		{
			TextWriter @out = Console.Out, error = Console.Error;
			StringWriter outWriter = new StringWriter(), errorWriter = new StringWriter();
			Console.SetOut(outWriter);
			Console.SetError(errorWriter);
			try {
				// The result is unboxed as int, so a call that returns anything else throws
				// InvalidCastException.
				return (int)new SilverlightPlugin(xapFile.Value).Invoke("basic", method, args);
			} finally {
				Console.SetOut(@out);
				Console.SetError(error);
				output[0] = outWriter.ToString().Trim();
				output[1] = errorWriter.ToString().Trim();
			}
		}

		[Fact]
		public void XapHoldsTheManifestAndItsAssemblies()
		{
			using (ZipArchive xap = ZipFile.OpenRead(xapFile.Value)) {
				// The order of entries is checked too: the proxy assembly first, the program
				// second and the manifest last.
				Assert.Equal(new[] { "SilverlightExecute.ProxyApplication.dll", "SilverlightExample.exe", "AppManifest.xaml" }, xap.Entries.Select(e => e.FullName));
				XmlDocument manifest = new XmlDocument();
				manifest.Load(xap.GetEntry("AppManifest.xaml").Open());
				XmlElement deployment = manifest.DocumentElement;
				Assert.Equal("SilverlightExecute.ProxyApplication", deployment.GetAttribute("EntryPointAssembly"));
				Assert.Equal("SilverlightExecute.ProxyApplication.App", deployment.GetAttribute("EntryPointType"));
				Assert.Equal("4.0.60310.0", deployment.GetAttribute("RuntimeVersion"));
				// Index 1 is the second AssemblyPart in the manifest's namespace, the program's
				// entry after the proxy assembly's.
				XmlElement part = (XmlElement)deployment.GetElementsByTagName("AssemblyPart", deployment.NamespaceURI)[1];
				// Name is read in the XAML namespace, as the x:Name attribute.
				Assert.Equal("SilverlightExample", part.GetAttribute("Name", "http://schemas.microsoft.com/winfx/2006/xaml"));
				Assert.Equal("SilverlightExample.exe", part.GetAttribute("Source"));
			}
		}

		[Fact]
		public void TestInvokeRunsTheMemberAndWritesTheSummaryLine()
		{
			string[] output = new string[2];
			// Add returns 2 + 3, and that 5 appears on standard output; the summary line goes to
			// standard error and the call returns 0.
			Assert.Equal(0, call("TestInvoke", output, exampleName, "M:SilverlightExample.Example.Add"));
			Assert.Equal("5", output[0]);
			Assert.Equal("TestResultSummary?Name=M:SilverlightExample.Example.Add&IsSuccess=True&IsFailure=False&IsExecuted=True&TestRunner=Ad hoc", output[1]);
		}

		[Fact]
		public void TestInvokeReportsAFailingMember()
		{
			string[] output = new string[2];
			// A member that throws makes the call return -1, and its exception's message and type
			// come back through the summary line on standard error.
			Assert.Equal(-1, call("TestInvoke", output, exampleName, "M:SilverlightExample.Example.Fail"));
			TestRunner.Framework.TestResultSummary summary = TestResultSummaryUtilities.FromLine(output[1]);
			Assert.True(summary.IsExecuted && summary.IsFailure && !summary.IsSuccess);
			Assert.Equal("Failed on purpose.", summary.Message);
			Assert.Contains("InvalidOperationException", summary.StackTrace);
		}

		[Fact]
		public void TestInvokeRefusesANamespace()
		{
			string[] output = new string[2];
			// A namespace cref is refused with 1 and a message on standard output.
			Assert.Equal(1, call("TestInvoke", output, exampleName, "N:SilverlightExample"));
			Assert.Equal("You can't execute a namespace as an ad-hoc test.", output[0]);
		}

		[Fact]
		public void TestMethodWithArgsRunsMainAndReturnsItsResult()
		{
			string[] output = new string[2];
			// "a|b" reaches Main as two arguments, so Main prints "Main a b" and returns
			// args.Length, which is 2.
			Assert.Equal(2, call("TestMethodWithArgs", output, exampleName, "a|b"));
			Assert.Equal("Main a b", output[0]);
		}
	}
}
