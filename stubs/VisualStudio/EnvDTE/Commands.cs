// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.
using System.Collections;

namespace EnvDTE
{
	public interface Commands : IEnumerable
	{
		Command Item(object index, int ID);
		void CommandInfo(object CommandBarControl, out string Guid, out int ID);
		Command AddNamedCommand(AddIn AddInInstance, string Name, string ButtonText, string Tooltip, bool MSOButton, int Bitmap, ref object[] ContextUIGUIDs, int vsCommandDisabledFlagsValue);
		object AddCommandBar(string Name, vsCommandBarType Type, object CommandBarParent, int Position);
		void Raise(string Guid, int ID, ref object CustomIn, ref object CustomOut);
	}
}
