// Stand-in for Silverlight's System.Windows.Browser.HtmlPage: only the members SilverlightExecute.ProxyApplication's files call.
using System;

namespace System.Windows.Browser
{
	public static class HtmlPage
	{
		/// <summary>
		/// Makes the object's [ScriptableMember] methods callable from the page's script under the given name.
		/// The browser bridge belongs to the later Silverlight job.
		/// </summary>
		public static void RegisterScriptableObject(string scriptKey, object instance)
		{
			throw new NotImplementedException();
		}
	}
}
