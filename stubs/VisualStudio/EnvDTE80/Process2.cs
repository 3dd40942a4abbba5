// Stand-in for Visual Studio's automation API of version 8.0 (EnvDTE80): only the members AlneRio's files reach.

namespace EnvDTE80
{
	public interface Process2 : EnvDTE.Process
	{
		Transport Transport { get; }
		void Attach2(object Engines = null);
	}
}
