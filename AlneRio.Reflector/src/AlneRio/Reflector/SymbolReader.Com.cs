using System;
using System.Runtime.InteropServices;

namespace AlneRio.Reflector
{
	/// <summary>
	/// The COM types of the symbol reader (diasymreader.dll) that GetSequencePoints creates and hands over.
	/// </summary>
	public partial class SymbolReader
	{
		#region interface SymbolReader.IMetaDataImport

		/// <summary>
		/// The metadata importer given to the binder; MetaDataImport implements it without members, the binder
		/// only takes it as an IUnknown.
		/// </summary>
		[ComImport, Guid("7DAC8207-D3AE-4c75-9B67-92801A497D44"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IMetaDataImport
		{
		}

		#endregion
		#region class SymbolReader.CorSymBinder

		/// <summary>The older symbol binder coclass (CorSymBinder_deprecated), cast to ISymUnmanagedBinder.</summary>
		[ComImport, Guid("AA544D41-28CB-11d3-BD22-0000F80849BD")]
		private class CorSymBinder
		{
		}

		#endregion
		#region class SymbolReader.CorSymBinder2

		/// <summary>The side-by-side symbol binder coclass (CorSymBinder_SxS), cast to ISymUnmanagedBinder2; where it is
		/// not registered GetSequencePoints falls back to CorSymBinder.</summary>
		[ComImport, Guid("0A29FF9E-7F9C-4437-8B11-F424491E3931")]
		private class CorSymBinder2
		{
		}

		#endregion
	}
}
