using System.Windows.Forms;

namespace AlneRio.Services
{
	/// <summary>
	/// Interface that allows callers to interact with a warning writer user interface.
	/// </summary>
	public interface IWarningListener
	{
		/// <summary>
		/// Writes a line to a warning listener.
		/// </summary>
		/// <param name="text">The text.</param>
		void WriteLine(string text);
	}

	/// <summary>
	/// Another interface that allows callers to interact with warning user interface.
	/// Takes 2 lines: header and body.
	/// </summary>
	public interface IWarningStatusListener
	{
		/// <summary>Warns the specified header.</summary>
		/// <param name="header">The header.</param>
		/// <param name="body">The body.</param>
		void Warn(string header, string body);
	}
}
