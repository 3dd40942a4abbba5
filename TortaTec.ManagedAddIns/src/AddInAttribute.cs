/*
 * Marks a class with a required prog ID, set once by the constructor and readable only, plus an
 * optional friendly name and description that can be set as named attribute arguments.
 */
using System;

namespace TortaTec.ManagedAddIns {

	[AttributeUsage(AttributeTargets.Class)]
	   public class AddInAttribute :Attribute{
		private string _progId;
		private string _friendlyName;
		private string _description; 
		public AddInAttribute(string progId)
		{
			_progId=progId;
		}
		public string ProgId{
			get{return _progId;}
		}
		public string FriendlyName{
			get{return _friendlyName;}
			set{	_friendlyName=value;}
		}

		public string Description{
			get{return _description;}
			set{	_description=value;}
		}

	}
}
