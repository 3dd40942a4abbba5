/*
 * Chooses a debug engine ID string from EngineID based on the project's Kind and the debugger
 * settings of its active configuration. Unknown kinds or settings throw ApplicationException,
 * which ClientTestRunner.getDebugEngine catches and replaces with Managed.
 */
using System;
using EnvDTE;

namespace TortaTec.EnvDte {
	public class DebugEngineUtils {

		public class EngineID {
			public static string Native = "{3B476D35-A401-11D2-AAD4-00C04F990171}";
			public static string Managed = "{449EC4CC-30D2-4032-9256-EE18EB41B62B}";
			public static string Tsql = "{5AF6F83C-B555-11D1-8418-00C04FA302A1}";
			public static string Mixed = "{92EF0900-2251-11D2-B72E-0000F87572EF}";
			public static string Script = "{F200A7E7-DEA5-11D0-B854-00A0244A1DE2}";
		}

		public static string FindDebugEngineID(Project project) {
			const int NATIVE_ONLY = 0;
			const int MANAGED_ONLY = 1;
			const int MIXED = 2;
			const int AUTO = 3;
			const string VC_PROJECT = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
			const string CSHARP_PROJECT = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
			const string VB_PROJECT = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
			const string JSHARP_PROJECT = "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}";
			Properties properties = project.ConfigurationManager.ActiveConfiguration.Properties;
			string kind = project.Kind;
			switch(kind) {
				case VC_PROJECT:
					// The VC_PROJECT kind stores an integer DebuggerType. AUTO maps to Managed,
					// the same as MANAGED_ONLY.
					int debuggerType = (int)properties.Item( "DebuggerType" ).Value;
					switch (debuggerType) {
						case NATIVE_ONLY:
							return EngineID.Native;
						case MANAGED_ONLY:
							return EngineID.Managed;
						case MIXED:
							return EngineID.Mixed;
						case AUTO:
							return EngineID.Managed;
						default:
							throw new ApplicationException("Unknown DebuggerType '" + debuggerType + "'");
					}
				case CSHARP_PROJECT:
				case VB_PROJECT:
				case JSHARP_PROJECT:
					// The C#, VB and J# kinds use a boolean setting: true selects Mixed and false
					// selects Managed.
					bool enableUnmanagedDebugging = (bool)properties.Item("EnableUnmanagedDebugging").Value;
					if (enableUnmanagedDebugging) {
						return EngineID.Mixed;
					}
					else {
						return EngineID.Managed;
					}
				default:
					throw new ApplicationException("Unknown Project Kind '" + kind + "'");
			}
		}
	}
}
