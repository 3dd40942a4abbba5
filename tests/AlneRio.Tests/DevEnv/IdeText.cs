using System.IO;

namespace AlneRio.Tests
{
	/// <summary>What the stand-in IDE writes, read and cleared safely while an add-in's thread may still write to it.</summary>
	public class IdeText : StringWriter
	{
		public override void Write(char value)
		{
			lock (this) base.Write(value);
		}

		public override void Write(char[] buffer, int index, int count)
		{
			lock (this) base.Write(buffer, index, count);
		}

		public override void Write(string value)
		{
			lock (this) base.Write(value);
		}

		public override string ToString()
		{
			lock (this) return base.ToString();
		}

		public void Clear()
		{
			lock (this) GetStringBuilder().Length = 0;
		}
	}
}
