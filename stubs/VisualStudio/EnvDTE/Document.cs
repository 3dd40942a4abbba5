// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Document
	{
		void Activate();
		string FullName { get; }
		object Object(string ModelKind = "");
		ProjectItem ProjectItem { get; }
		void Save(string FileName = "");
		bool Saved { get; }
	}
}
