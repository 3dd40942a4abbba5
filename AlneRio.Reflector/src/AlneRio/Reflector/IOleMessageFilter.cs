using System;
using System.Runtime.InteropServices;

namespace AlneRio.Reflector
{
	/// <summary>
	/// COM's message filter (IID 00000016-0000-0000-C000-000000000046), which MessageFilter implements and
	/// registers with CoRegisterMessageFilter, so that calls into a busy Visual Studio are retried.
	/// </summary>
	[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IOleMessageFilter
	{
		[PreserveSig]
		int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

		[PreserveSig]
		int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

		[PreserveSig]
		int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
	}
}
