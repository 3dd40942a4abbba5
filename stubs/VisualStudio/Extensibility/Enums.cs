// Stand-in for Visual Studio's add-in entry enums (Extensibility): only the members AlneRio's files use.
namespace Extensibility
{
	public enum ext_ConnectMode
	{
		ext_cm_Startup = 1,
		ext_cm_UISetup = 5,
	}

	public enum ext_DisconnectMode
	{
		ext_dm_HostShutdown = 0,
	}
}
