// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface CodeParameter
	{
		string Name { get; }
		string Language { get; }
		CodeTypeRef Type { get; }
		TextPoint StartPoint { get; }
		TextPoint EndPoint { get; }
	}
}
