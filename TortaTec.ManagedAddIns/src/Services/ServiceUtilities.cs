/*
 * Polls a service provider every 100 milliseconds until it returns a non-null service or the
 * timeout passes, blocking the calling thread meanwhile.
 */
using System;

namespace TortaTec.ManagedAddIns.Services
{
	public class ServiceUtilities
	{
		private ServiceUtilities() {}
		/// <summary>
		/// The first poll happens at once, and a zero or negative timeout makes no call at all.
		/// With a one-second timeout, about ten polls happen before null is returned.
		/// </summary>
		public static object WaitForService(IServiceProvider serviceProvider,Type serviceType,TimeSpan timeOut)
		{
			DateTime start = DateTime.Now;
			while (DateTime.Now - start < timeOut)
			{
				object result = serviceProvider.GetService(serviceType);
				if (result != null)	return result;
				System.Threading.Thread.Sleep(TimeSpan.FromSeconds(.1));
			}
			return null;
		}
	}
}
