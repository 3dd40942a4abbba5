// Stand-in for Silverlight's System.Windows.Browser.ScriptableMemberAttribute: only what SilverlightExecute.ProxyApplication's files use (the attribute on methods).
using System;

namespace System.Windows.Browser
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = false, Inherited = true)]
	public sealed class ScriptableMemberAttribute : Attribute
	{
	}
}
