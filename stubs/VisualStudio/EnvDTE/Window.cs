// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface Window
	{
		bool Visible { get; set; }
		bool AutoHides { get; }
		object Object { get; }
		int HWnd { get; }
		void SetTabPicture(object Picture);
		void Activate();
		string ObjectKind { get; }
		vsWindowType Type { get; }
	}
}
