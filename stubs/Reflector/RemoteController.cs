// Stand-in for .NET Reflector's RemoteController (drives a running Reflector window): only the members AlneRio's files call.
using System;

namespace Reflector
{
	public class RemoteController
	{
		private IntPtr windowHandle;

		public RemoteController(IntPtr windowHandle)
		{
			this.windowHandle = windowHandle;
		}

		public void LoadAssembly(string fileName)
		{
			throw new NotImplementedException();
		}

		public void UnloadAssembly(string fileName)
		{
			throw new NotImplementedException();
		}

		public void SelectTypeDeclaration(string value)
		{
			throw new NotImplementedException();
		}

		public void SelectMethodDeclaration(string value)
		{
			throw new NotImplementedException();
		}

		public void SelectPropertyDeclaration(string value)
		{
			throw new NotImplementedException();
		}

		public void SelectEventDeclaration(string value)
		{
			throw new NotImplementedException();
		}

		public void SelectFieldDeclaration(string value)
		{
			throw new NotImplementedException();
		}
	}
}
