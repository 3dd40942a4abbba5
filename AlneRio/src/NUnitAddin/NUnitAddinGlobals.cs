/*
 * Groups string constants into three internal classes: one identifier, a set of test-runner names
 * and a set of command names. Each class holds only const fields, so every value is fixed at
 * compile time.
 */
namespace NUnitAddin
{
	internal class NUnitAddInGlobals
	{
		public const string ProgId = "NUnitAddIn.ManagedAddIn.Connect";
	}

	internal class NUnitAddInTestRunners
	{
		public const string Server  = "Server";
		public const string Client  = "Client";
		public const string Debug   = "Debug";
		public const string Default = "Default";
		public const string Mono    = "Mono";
		public const string Rotor    = "Rotor";
		public const string Net10   = "Net10";
		public const string Net11   = "Net11";
		public const string Net12   = "Net12";
	}

	/// <summary>
	/// Client, Default, Mono, Rotor, Net10, Net11 and Net12 have exactly the same text as the
	/// runner names, so a string value alone cannot show which set it came from.
	/// </summary>
	internal class NUnitAddInCommands
	{
		public const string Help      = "Help";
		public const string Debugger  = "Debugger";
		public const string Client    = "Client";
		public const string DTE       = "DTE";
		public const string Default   = "Default";
		public const string NUnit     = "NUnit";
		public const string Mono      = "Mono";
		public const string Rotor      = "Rotor";
		public const string Net10     = "Net10";
		public const string Net11     = "Net11";
		public const string Net12     = "Net12";
		public const string Build     = "Build";
		public const string Abort     = "Abort";
		public const string Project   = "Project";
		public const string Solution  = "Solution";
	}
}
