// Stand-in for Silverlight's System.Windows.Browser.HtmlPage: only the members SilverlightExecute.ProxyApplication's files call.
using System;
using System.Collections.Generic;

namespace System.Windows.Browser
{
	public static class HtmlPage
	{
		/// <summary>The plug-in's Content: script key → object, read by SilverlightPlugin.Invoke.</summary>
		internal static readonly Dictionary<string, object> ScriptableObjects = new Dictionary<string, object>();

		/// <summary>
		/// Makes the object's [ScriptableMember] methods callable from the page's script under the given name.
		/// </summary>
		public static void RegisterScriptableObject(string scriptKey, object instance)
		{
			ScriptableObjects[scriptKey] = instance;
		}
	}
}
