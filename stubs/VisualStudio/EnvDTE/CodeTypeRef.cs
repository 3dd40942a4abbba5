// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeTypeRef
	{
		string AsFullName { get; }
		string AsString { get; }
		CodeTypeRef ElementType { get; }
		int Rank { get; }
		vsCMTypeRef TypeKind { get; }
	}
}
