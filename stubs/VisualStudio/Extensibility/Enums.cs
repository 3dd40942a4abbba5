// Stand-in for Visual Studio's add-in entry enums (Extensibility): only the members AlneRio's files use.
namespace Extensibility
{
	public enum ext_ConnectMode
	{
		ext_cm_UISetup = 5,
	}

	public enum ext_DisconnectMode
	{
	}
}
