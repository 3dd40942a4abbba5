// Stand-in for Visual Studio's automation API (EnvDTE): only the members AlneRio's files call.

namespace EnvDTE
{
	public interface StatusBar
	{
		string Text { get; set; }
		void Clear();
		void Highlight(bool Highlight);
		void Animate(bool On, object AnimationType);
		void Progress(bool InProgress, string Label = "", int AmountCompleted = 0, int Total = 0);
	}
}
