using Microsoft.Win32;

namespace AlneRio.AdHoc
{
	/// <summary>
	/// Handles known framework info.
	/// </summary>
	public class KnownFramework
	{
		private string assemblyName;
		private string[] warning;

		/// <summary>
		/// Loads the <see cref="KnownFramework" /> from the given registry key.
		/// </summary>
		/// <param name="key">The <see cref="RegistryKey" />.</param>
		public static KnownFramework Load(RegistryKey key)
		{
			string assemblyName = (string) key.GetValue("AssemblyName");
			string[] warning = (string[]) key.GetValue("Warning");
			return new KnownFramework(assemblyName, warning);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="KnownFramework" /> class.
		/// </summary>
		/// <param name="assemblyName">The known framework assembly name.</param>
		/// <param name="warning">The warning message.</param>
		public KnownFramework(string assemblyName, string[] warning)
		{
			this.assemblyName = assemblyName;
			this.warning = warning;
		}

		/// <summary>
		/// Gets the framework assembly name.
		/// </summary>
		public string AssemblyName
		{
			get {return assemblyName;}
		}

		/// <summary>
		/// Gets the framework warning message.
		/// </summary>
		public string[] Warning
		{
			get {return warning;}
		}
	}
}
