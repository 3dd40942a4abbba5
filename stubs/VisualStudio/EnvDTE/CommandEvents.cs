// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CommandEvents
	{
		event _dispCommandEvents_BeforeExecuteEventHandler BeforeExecute;
	}

	public delegate void _dispCommandEvents_BeforeExecuteEventHandler(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault);
}
