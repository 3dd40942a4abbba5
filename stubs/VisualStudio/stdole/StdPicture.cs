// Stand-in for OLE Automation's picture object (stdole.StdPicture): a type only; AlneRio's files call no member.

namespace stdole
{
	public interface StdPicture
	{
	}
}
