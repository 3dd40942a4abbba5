// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Command
	{
		string Name { get; }
		string Guid { get; }
		int ID { get; }
		Commands Collection { get; }
		object Bindings { get; set; }
		void Delete();
		object AddControl(object Owner, int Position);
		bool IsAvailable { get; }
	}
}
