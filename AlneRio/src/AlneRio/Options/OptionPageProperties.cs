/*
 * Keeps the add-in's options as values under HKEY_CURRENT_USER, below the root path passed to the
 * constructor. Each property maps to one value name in the General or Reflector subkey. The
 * private getValue, getStringValue and setValue overloads do the registry work for booleans,
 * strings and string arrays. The value names and the integer codes for booleans are public
 * constants, so other code can address the same entries directly. Every access opens or creates
 * the key anew and disposes it, so a change written elsewhere shows up on the next read.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;

namespace AlneRio.Options
{
	/// <summary>
	/// Makes the class visible to COM with an automatically generated dual interface, so COM
	/// clients can read and set its properties.
	/// </summary>
	[ClassInterface( ClassInterfaceType.AutoDual )]
	[ComVisible( true )]
	public class OptionPageProperties
	{
		public const string OptionsRegistryRoot = @"Software\TortaTec\AlneRio.NET\Options";
		private readonly string optionsRegistryRoot;

		public OptionPageProperties( string optionsRegistryRoot )
		{
			this.optionsRegistryRoot = optionsRegistryRoot;
		}


		public void Reset()
		{
			// Removes the root and all its subkeys; afterwards booleans read as true and strings
			// and lists as null. The check avoids the exception DeleteSubKeyTree raises for a
			// missing key.
			if( subKeyExists( Registry.CurrentUser, optionsRegistryRoot ) )
				Registry.CurrentUser.DeleteSubKeyTree( optionsRegistryRoot );
		}

		static bool subKeyExists( RegistryKey key, string subKeyName )
		{
			using( RegistryKey subKey = key.OpenSubKey( subKeyName ) )
				return subKey != null;
		}

		public string Categories
		{
			get { return getValue( GeneralCategory, CategoriesValueName ); }
			set { setValue( GeneralCategory, CategoriesValueName, value ); }
		}

		public string CategoriesFilter
		{
			get { return getValue( GeneralCategory, CategoriesFilterValueName ); }
			set { setValue( GeneralCategory, CategoriesFilterValueName, value ); }
		}

		public bool CacheProcess
		{
			get { return getValue( GeneralCategory, CacheProcessValueName, true ); }
			set { setValue( GeneralCategory, CacheProcessValueName, value ); }
		}

		public bool ActivateOutputWindow
		{
			get { return getValue( GeneralCategory, ActivateOutputWindowValueName, true ); }
			set { setValue( GeneralCategory, ActivateOutputWindowValueName, value ); }
		}

		public bool HideOutput
		{
			get { return getValue( GeneralCategory, HideOutputValueName, true ); }
			set { setValue( GeneralCategory, HideOutputValueName, value ); }
		}

		public bool AnyCPU32Bit
		{
			get { return getValue( GeneralCategory, AnyCPU32BitValueName, true ); }
			set { setValue( GeneralCategory, AnyCPU32BitValueName, value ); }
		}

		public string ReflectorApplication
		{
			get { return getStringValue( ReflectorCategory, ReflectorValueName, null ); }
			set { setValue( ReflectorCategory, ReflectorValueName, value ); }
		}

		public string[] CoverAssemblies
		{
			get
			{
				// Each stored entry may itself be a semicolon list, and a single string value also
				// counts: " x.dll ;y.dll" gives {"x.dll", "y.dll"}. Empty pieces are dropped, so
				// an all-blank value yields an empty array rather than null.
				string[] strings = getValue( GeneralCategory, CoverAssembliesValueName, null );
				if( strings == null )
					return null;
				ArrayList list = new ArrayList();
				foreach( string s in strings )
				{
					string[] splitStrings = s.Split( ";".ToCharArray() );
					foreach( string splitString in splitStrings )
					{
						string assembly = splitString.Trim();

						if( assembly == "" )
							continue;

						list.Add( assembly );
					}
				}
				return (string[])list.ToArray( typeof( string ) );
			}
			// Stored as a multi-string value; null removes it, after which the getter returns
			// null.
			set { setValue( GeneralCategory, CoverAssembliesValueName, value ); }
		}

		void setValue( string category, string name, bool value )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			// CreateSubKey opens the subkey or creates it along with any missing parents, so a
			// write works even when no options exist yet.
			using( RegistryKey key = Registry.CurrentUser.CreateSubKey( subKey ) )
			{
				int intValue = value ? BooleanTrue : BooleanFalse;
				key.SetValue( name, intValue );
			}
		}

		bool getValue( string category, string name, bool deflt )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( subKey, false ) )
			{
				if( key == null )
					return deflt;
				object obj = key.GetValue( name );
				// Only integer values count; absence or any other type returns deflt.
				if( obj == null || !( obj is int ) )
					return deflt;
				int intValue = (int)obj;
				// Any integer other than BooleanFalse, e.g. 2, reads as true.
				return intValue != BooleanFalse;
			}
		}

		string getStringValue( string category, string name, string defaultValue )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( subKey, false ) )
			{
				if( key == null )
					return defaultValue;
				return (string)key.GetValue( name, defaultValue );
			}
		}

		void setValue( string category, string name, string value )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			using( RegistryKey key = Registry.CurrentUser.CreateSubKey( subKey ) )
			{
				// Setting null removes the value; the false flag makes DeleteValue tolerate a
				// value that is already gone.
				if( value != null )
					key.SetValue( name, value );
				else
					key.DeleteValue( name, false );
			}
		}

		string getValue( string category, string name )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( subKey, false ) )
			{
				// A missing subkey and a missing value both give null; a non-string value makes
				// the cast throw.
				if( key == null )
					return null;
				return (string)key.GetValue( name );
			}
		}

		void setValue( string category, string name, string[] values )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			using( RegistryKey key = Registry.CurrentUser.CreateSubKey( subKey ) )
			{
				if( values != null )
					key.SetValue( name, values );
				else
					key.DeleteValue( name, false );
			}
		}

		string[] getValue( string category, string name, string[] deflt )
		{
			string subKey = Path.Combine( optionsRegistryRoot, category );
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( subKey, false ) )
			{
				// Without the subkey this returns null rather than deflt; when the subkey exists,
				// GetValue substitutes deflt for an absent value.
				if( key == null )
					return null;

				object obj = key.GetValue( name, deflt );
				if( obj == null )
					return null;

				if( obj is string )
					return new string[] { (string)obj };

				if( obj is string[] )
					return (string[])obj;

				// Other registry kinds, such as integers, are traced with the key name and read as
				// null.
				System.Diagnostics.Trace.WriteLine( "Unexpected registry type '" +
					obj.GetType().Name + "' for '" + key.Name + "'." );

				return null;
			}
		}

		/// <summary>
		/// Value names, category subkeys and the stored boolean codes, marked Browsable(false) so
		/// property browsers do not show them; the boolean setValue and getValue rely on
		/// BooleanTrue and BooleanFalse.
		/// </summary>
		[Browsable( false )]
		public const int BooleanFalse = 0;
		[Browsable( false )]
		public const int BooleanTrue = 1;
		[Browsable( false )]
		public const string GeneralCategory = "General";
		[Browsable( false )]
		public const string ReflectorCategory = "Reflector";
		[Browsable( false )]
		public const string CategoriesValueName = "Categories";
		[Browsable( false )]
		public const string CategoriesFilterValueName = "CategoriesFilter";
		[Browsable( false )]
		public const string CacheProcessValueName = "CacheProcess";
		[Browsable( false )]
		public const string ActivateOutputWindowValueName = "ActivateOutputWindow";
		[Browsable( false )]
		public const string HideOutputValueName = "HideOutput";
		[Browsable( false )]
		public const string AnyCPU32BitValueName = "AnyCPU32Bit";
		/// <summary>
		/// The Reflector application path is stored under this value name in the Reflector subkey.
		/// </summary>
		[Browsable( false )]
		public const string ReflectorValueName = "Application7";
		[Browsable( false )]
		public const string CoverAssembliesValueName = "CoverAssemblies";
	}
}
