/*
 * Receives build output: first a reset, then parsed diagnostics or plain text.
 */
namespace AlneRio.Services.Build
{
	public interface IHostFeedback 
	{
		void BeginLogging();
		void LogBuildTask(string text, BuildTask buildTask);
		void LogTextMessage(string text);
	}
}
