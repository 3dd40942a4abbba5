/*
 * Forwards each warning to a TextWriter as one line prefixed with "Warning: ", so "x" becomes
 * "Warning: x".
 */
using System.IO;

namespace AlneRio.Services
{
	public class TextWriterWarningListener : IWarningListener
	{
		private TextWriter textWriter;

		public TextWriterWarningListener(TextWriter textWriter)
		{
			this.textWriter = textWriter;
		}

		public void WriteLine(string text)
		{
			textWriter.WriteLine("Warning: " + text);
		}
	}
}
