/*
 * Lists the kinds of test runner, with None as the zero default.
 */
namespace AlneRio.Configuration {
	using System;
	using System.Configuration;
	using System.Runtime.CompilerServices;

	public enum TestRunnerType {
		None      = 0,
		AppDomain = 1,
		Resident  = 2
	}
}
