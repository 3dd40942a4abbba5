using System;
using System.Collections.Generic;
using System.IO;
using AlneRio.TestRunner;
using AlneRio.Tests.Run;
using Microsoft.Win32;
using Xunit;
using DTE = EnvDTE.DTE;

namespace AlneRio.Tests.Coverage
{
	/// <summary>Test With TypeMock: available once TypeMock's installer has written its InstallDir.</summary>
	public class TypeMockTestRunnerTests : IDisposable
	{
		readonly AddInContainer addIn = new AddInContainer();
		readonly TypeMockTestRunner runner = new TypeMockTestRunner();
		readonly RegistryEntries registry = new RegistryEntries();

		public TypeMockTestRunnerTests()
		{
			addIn.Services[typeof(DTE)] = Automation.Of<DTE>(new Dictionary<string, object> { { "get_Version", "9.0" } });
			addIn.Add(runner);
			registry.Set(Registry.CurrentUser, @"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir", null);
		}

		public void Dispose()
		{
			addIn.Dispose();
			registry.Dispose();
		}

		[Fact]
		public void IsAvailableOnlyWhenTypeMockIsRegistered()
		{
			bool machineRegistered = RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir") != null;
			Assert.Equal(machineRegistered, runner.Available);
			registry.Set(Registry.CurrentUser, @"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir", Path.GetTempPath());
			Assert.True(runner.Available);
		}
	}
}
