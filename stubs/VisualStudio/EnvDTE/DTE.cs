// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface _DTE
	{
		string Version { get; }
		string Edition { get; }
		string FileName { get; }
		string RegistryRoot { get; }
		Commands Commands { get; }
		Windows Windows { get; }
		Window ActiveWindow { get; }
		Window MainWindow { get; }
		Events Events { get; }
		object CommandBars { get; }
		Document ActiveDocument { get; }
		Debugger Debugger { get; }
		Documents Documents { get; }
		void ExecuteCommand(string CommandName, string CommandArgs = "");
		ItemOperations ItemOperations { get; }
		vsIDEMode Mode { get; }
		SelectedItems SelectedItems { get; }
		Solution Solution { get; }
		SourceControl SourceControl { get; }
		StatusBar StatusBar { get; }
		Properties get_Properties(string Category, string Page);
	}

	/// <summary>
	/// A plain interface here, whereas EnvDTE's DTE is a COM interface with a coclass.
	/// </summary>
	public interface DTE : _DTE
	{
	}
}
