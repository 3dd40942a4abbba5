// Stand-in for OLE Automation's picture interface (stdole.IPictureDisp): a type only; AlneRio's files call no member.

namespace stdole
{
	public interface IPictureDisp
	{
	}
}
