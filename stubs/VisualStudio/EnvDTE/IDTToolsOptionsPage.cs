// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface IDTToolsOptionsPage
	{
		void OnAfterCreated(DTE DTEObject);
		void GetProperties(ref object PropertiesObject);
		void OnOK();
		void OnCancel();
	}
}
