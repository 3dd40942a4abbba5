/*
 * Adds "Go To Source Code" and "Toggle Breakpoint" buttons to the assembly browser's declaration
 * command bars and carries them out in a parent Visual Studio instance reached through DTE.
 * VisualStudioPackage.Load creates the buttons and separators and keeps them in fields, and Unload
 * removes those same items, so Load must run first. A breakpoint is set by building a dotted
 * function name from the selected method and its enclosing types. Source navigation first asks
 * Visual Studio for the documentation identifier. If that throws, it reads the method's first
 * sequence point from its PDB through SymbolReader, which goes from binder to reader to method to
 * root scope and releases each COM object after use.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EnvDTE;
using Reflector;
using Reflector.Application.UserInterface;
using Reflector.CodeModel;

namespace AlneRio.Reflector
{
	public partial class SymbolReader
	{
		/// <summary>
		/// Private constructor: the class is used only through its static members.
		/// </summary>
		private SymbolReader()
		{
		}

		/// <summary>
		/// Returns the sequence points recorded for the method with metadata token `token` in the
		/// assembly at `location`. It returns null when no reader, method or root scope is
		/// obtained. The COM binders are released in the finally block even when an exception
		/// escapes, while the reader is released only after the method data has been read.
		/// </summary>
		public static SequencePoint[] GetSequencePoints(string location, int token, string searchPath)
		{
			SequencePoint[] sequencePoints = null;
			
			ISymUnmanagedReader reader = null;
			CorSymBinder binder = null;
			CorSymBinder2 newBinder = null;
			
			try
			{
				// An instance of the local MetaDataImport class is what the binder receives as its
				// metadata importer.
				IMetaDataImport metadata = new MetaDataImport();
				
				int hr = 0;
	
				try
				{
					// The newer binder is tried first because GetReaderForFile2 accepts a search
					// policy. The older binder has no such parameter.
					newBinder = new CorSymBinder2();
					ISymUnmanagedBinder2 binder2 = (ISymUnmanagedBinder2) newBinder;
				
					// The policy is 0x04 | 0x08 = 0x0C, so the original path and the reference
					// path may be searched but registry and symbol-server lookups are not
					// requested. PreserveSig makes failures come back in hr instead of as
					// exceptions.
					hr = binder2.GetReaderForFile2(metadata, location, searchPath, CorSymSearchPolicyAttributes.AllowOriginalPathAccess | CorSymSearchPolicyAttributes.AllowReferencePathAccess, out reader);
				}
				catch (COMException ce)
				{
					// Only a COMException with this exact error code leads to the older binder.
					// Any other COM error is rethrown unchanged.
					if (ce.ErrorCode == -2147221231)
					{
						binder = new CorSymBinder();
						ISymUnmanagedBinder oldBinder = (ISymUnmanagedBinder) binder;
					
						// The fallback passes null as the search path, so the caller's searchPath
						// has no effect on this route.
						hr = oldBinder.GetReaderForFile(metadata, location, null, out reader);
					}
					else
						throw;
				}
				
				// This result is turned into an "out of date" error only when a .pdb with the
				// assembly's base name exists in the same folder. Otherwise the check at 66
				// handles it.
				if (hr == -2140340204)
				{
					//	look for a .PDB file beside the assembly
					if (File.Exists(System.IO.Path.ChangeExtension(location, ".pdb")))
					{
						throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "The PDB file associated with '{0}' is out of date.", location));
					}
				}
				
				// Zero and this one other result are accepted, and in the second case reader can
				// still be null, which leads to a null return. Any other non-zero result is
				// reported as its eight-digit hex value, e.g. -1 becomes "FFFFFFFF".
				if (hr != 0 && hr != -2140340219)
				{
					throw new COMException(String.Format(CultureInfo.InvariantCulture, "Symbol Reader COM error '{0}'", hr.ToString("X8", CultureInfo.InvariantCulture)));
				}
			}
			finally
			{
				// Each binder variable is non-null only if its constructor ran, so at most the
				// ones actually created are released here.
				if (binder != null)
				{
					Marshal.ReleaseComObject(binder);
					binder = null;
				}

				if (newBinder != null)
				{
					Marshal.ReleaseComObject(newBinder);
					newBinder = null;
				}
			}
				
			if (reader != null)
			{
				ISymUnmanagedMethod method = null;
				// GetMethod is declared with PreserveSig and its result is ignored, so a failed
				// lookup shows up only as method staying null.
				reader.GetMethod((uint) token, ref method);

				if (method != null)
				{
					ISymUnmanagedScope scope = method.GetRootScope();
					
					if (scope != null)
					{
						// The scope's release follows ReadSequencePoints, which gets the method
						// again from the scope.
						sequencePoints = ReadSequencePoints(scope);
						Marshal.ReleaseComObject(scope);
					}

					Marshal.ReleaseComObject(method);
				}

				// The reader is released last because the method and scope objects were obtained
				// through it.
				Marshal.ReleaseComObject(reader);
				reader = null;
			}
			
			return sequencePoints;
		}

		/// <summary>
		/// Converts the scope's method's sequence points into managed SequencePoint objects,
		/// keeping only the start line, start column and source file of each. Offsets and end
		/// positions are read but discarded.
		/// </summary>
		private static SequencePoint[] ReadSequencePoints(ISymUnmanagedScope scope)
		{
			ISymUnmanagedMethod method = scope.GetMethod();
			uint count = method.GetSequencePointCount();
			
			// All six buffers share the length `count` because GetSequencePoints fills them in
			// parallel, and its SizeParamIndex=0 tells the marshaller that length.
			uint[] offsets = new uint[count];
			IntPtr[] docs = new IntPtr[count];
			uint[] lines = new uint[count];
			uint[] columns = new uint[count];
			uint[] endLines = new uint[count];
			uint[] endColumns = new uint[count];
			
			uint length;
			
			method.GetSequencePoints(count, out length, offsets, docs, lines, columns, endLines, endColumns);
			
			SequencePoint[] sequencePoints = new SequencePoint[count];
			
			// The loop runs to `count`, not to the returned `length`, so each slot in the result
			// array is filled.
			for (int i = 0; i < count; i++)
			{
				SequencePoint sequencePoint = new SequencePoint();
				
				sequencePoint.Line = (int)lines[i];
				sequencePoint.Column = (int)columns[i];
				
				IntPtr doc = docs[i];
				// Documents arrive as raw interface pointers. Wrapping one adds a managed
				// reference, so releasing the wrapper and then the raw pointer drops both that
				// reference and the one the returned array held.
				ISymUnmanagedDocument document = (ISymUnmanagedDocument) Marshal.GetTypedObjectForIUnknown(doc, typeof(ISymUnmanagedDocument));
				sequencePoint.File = GetURL(document);
				Marshal.ReleaseComObject(document);
				Marshal.Release(doc);
				
				sequencePoints[i] = sequencePoint;
			}
			
			return sequencePoints;
		}

		/// <summary>
		/// Reads a document's URL into a 256-character buffer and, if the reported length is
		/// larger, calls again with a buffer of exactly that length.
		/// </summary>
		private static string GetURL(ISymUnmanagedDocument document)
		{
			uint length;
			uint capacity = 256;
			char[] url = new char[capacity];
		
			document.GetURL(capacity, out length, url);
			if (length > capacity)
			{
				url = new char[length];
				document.GetURL(length, out length, url);
			}
			// The reported length includes the terminating null, which is cut off. For example,
			// length 12 yields an 11-character string.
			return new string(url, 0, (int) length - 1);
		}

		#region class SymbolReader.MetaDataImport
		
		/// <summary>
		/// Passed to the binders as their metadata importer object, and declares no members of its
		/// own.
		/// </summary>
		private class MetaDataImport : IMetaDataImport
		{
		}

		#endregion
		#region enum SymbolReader.CorSymSearchPolicyAttributes
		
		/// <summary>
		/// Flag values for the search policy. They combine by bitwise OR, as in the call at 42.
		/// </summary>
		private enum CorSymSearchPolicyAttributes {
			AllowRegistryAccess = 0x01,
			AllowSymbolServerAccess = 0x02,
			AllowOriginalPathAccess = 0x04,
			AllowReferencePathAccess = 0x08
		} 
		
		#endregion
		#region interface SymbolReader.ISymUnmanagedBinder
		
		[ComImport, Guid("AA544D42-28CB-11d3-BD22-0000F80849BD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedBinder
		{
			int GetReaderForFile(
				[MarshalAs(UnmanagedType.IUnknown)] object importer,
				string filename,
				string searchPath,
				out ISymUnmanagedReader reader);

			int GetReaderForStream(
				[MarshalAs(UnmanagedType.IUnknown)] object importer, 
				[MarshalAs(UnmanagedType.IUnknown)] object stream, 
				out ISymUnmanagedReader reader);
		}
		
		#endregion
		#region interface SymbolReader.ISymUnmanagedBinder2
		
		/// <summary>
		/// Because COM interop maps interface methods to vtable slots in declaration order, the
		/// inherited slots are declared again here before GetReaderForFile2, so it is called at its
		/// own slot.
		/// </summary>
		[ComImport, ComVisible(false), Guid("ACCEE350-89AF-4ccb-8B40-1C2C4C6F9434"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedBinder2 : ISymUnmanagedBinder
		{
			void GetReaderForFile(
				IntPtr importer,
				[MarshalAs(UnmanagedType.LPWStr)] string filename,
				[MarshalAs(UnmanagedType.LPWStr)] string SearchPath,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader retVal);

			void GetReaderFromStream(
				IntPtr importer, 
				IntPtr stream, 
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader retVal);

			/// <summary>
			/// PreserveSig returns the HRESULT as an int, which GetSequencePoints inspects instead
			/// of catching exceptions.
			/// </summary>
			[PreserveSig]
			int GetReaderForFile2(
				[MarshalAs(UnmanagedType.IUnknown)] object importer,
				[MarshalAs(UnmanagedType.LPWStr)] string fileName,
				[MarshalAs(UnmanagedType.LPWStr)] string searchPath,
				CorSymSearchPolicyAttributes searchPolicy,
				[MarshalAs(UnmanagedType.Interface)] out ISymUnmanagedReader pRetVal);
		}
		
		#endregion
		#region interface SymbolReader.ISymUnmanagedDocument
		
		[ComImport, Guid("40DE4037-7C81-3E1E-B022-AE1ABFF2CA08"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedDocument
		{
			void GetURL(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] char[] url);

			void GetDocumentType([Out] out Guid retval);

			void GetLanguage([Out] out Guid retval);

			void GetLanguageVendor([Out] out Guid retval);

			void GetCheckSumAlgorithmId([Out] out Guid retval);

			void GetCheckSum(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] byte[] data);

			uint FindClosestLine(uint line);

			bool HasEmbeddedSource();

			uint GetSourceLength();

			void GetSourceRange(
				uint startLine,
				uint startColumn,
				uint endLine,
				uint endColumn,
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=4)] byte[] source);

		}
		
		#endregion		
		#region interface SymbolReader.ISymUnmanagedMethod

		[ComImport, Guid("B62B923C-B500-3158-A543-24F307A8B7E1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedMethod
		{
			uint GetToken();

			uint GetSequencePointCount();

			ISymUnmanagedScope GetRootScope();

			ISymUnmanagedScope GetScopeFromOffset(uint offset);

			uint Getoffset(ISymUnmanagedDocument document, uint line, uint column);

			void GetRanges(
				ISymUnmanagedDocument document,
				uint line,
				uint column,
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] uint[] ranges);

			void GetParameters(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] ISymUnmanagedVariable[] parms);

			IntPtr GetNamespace();

			bool GetSourceStartEnd( 
				[MarshalAs(UnmanagedType.LPArray, SizeConst = 2)] ISymUnmanagedDocument[] docs,
				[MarshalAs(UnmanagedType.LPArray)] uint[] lines,
				[MarshalAs(UnmanagedType.LPArray)] uint[] columns);

			/// <summary>
			/// Documents are marshalled as IUnknown pointers in IntPtr form, leaving their
			/// reference counts for the caller to manage, as ReadSequencePoints does.
			/// </summary>
			void GetSequencePoints(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] uint[] offsets,
				[MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.IUnknown, SizeParamIndex=0)] IntPtr[] documents,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] uint[] lines,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] uint[] columns,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] uint[] endLines,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] uint[] endColumns);
		}
		
		#endregion
		#region interface SymbolReader.ISymUnmanagedReader
		
		[ComImport, Guid("B4CE6286-2A6B-3712-A3B7-1EE1DAD467B5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedReader
		{
			ISymUnmanagedDocument GetDocument(string url, ref Guid language, ref Guid languageVendor, ref Guid documentType);

			void GetDocuments(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] ISymUnmanagedDocument[] docs);

			uint GetUserEntryPoint();

			/// <summary>
			/// PreserveSig keeps a failing lookup from throwing. The caller checks only whether
			/// `method` was set.
			/// </summary>
			[PreserveSig]
			int GetMethod(uint token, ref ISymUnmanagedMethod method);

			ISymUnmanagedMethod GetMethodByVersion(uint token, int version);

			void GetVariables(
				uint parent,
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=1)] ISymUnmanagedVariable[] vars);

			void GetGlobalVariables(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] ISymUnmanagedVariable[] vars);

			ISymUnmanagedMethod GetMethodFromDocumentPosition(ISymUnmanagedDocument document, uint line, uint column);

			void GetSymAttribute(
				uint parent,
				string name,
				ulong size,
				ref uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] byte[] buffer);

			void GetNamespaces(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] namespaces);

			void Initialize(
				[MarshalAs(UnmanagedType.IUnknown)] object importer,
				string filename,
				string searchPath,
				[MarshalAs(UnmanagedType.IUnknown)] object stream);

			void UpdateSymbolStore(
				string filename,
				[MarshalAs(UnmanagedType.IUnknown)] object stream);

			void ReplaceSymbolStore(
				string filename,
				[MarshalAs(UnmanagedType.IUnknown)] object stream);

			void GetSymbolStoreFileName(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] char[] name);

			void GetMethodsFromDocumentPosition( ISymUnmanagedDocument document, uint line, uint column, uint size, out uint length, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] ISymUnmanagedMethod[] retval);

			void GetDocumentVersion(ISymUnmanagedDocument doc, out int version, out bool isLatest);

			void GetMethodVersion( ISymUnmanagedMethod method, out int version);
		}
		
		#endregion
		#region interface SymbolReader.ISymUnmanagedScope
		
		[ComImport, Guid("68005D0F-B8E0-3B01-84D5-A11A94154942"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedScope
		{
			ISymUnmanagedMethod GetMethod();

			ISymUnmanagedScope GetParent();

			void GetChildren(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] children);

			uint GetStartOffset();

			uint GetEndOffset();

			uint GetLocalCount();

			void GetLocals(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] locals);

			void GetNamespaces(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] IntPtr[] namespaces);
		}
		
		#endregion
		#region interface SymbolReader.ISymUnmanagedVariable
		
		[ComImport, Guid("9F60EEBE-2D9A-3F7C-BF58-80BC991C60BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface ISymUnmanagedVariable
		{
			void GetName(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] char[] name);

			uint GetAttributes();

			void GetSignature(
				uint size,
				out uint length,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] byte[] name);

			uint GetAddressKind();

			uint GetAddressField1();

			uint GetAddressField2();

			uint GetAddressField3();

			uint GetStartOffset();

			uint GetEndOffset();
		}
		
		#endregion
	}

	/// <summary>
	/// Browser package that adds the two commands to the declaration command bars and runs them
	/// against the Visual Studio instance whose window handle is given in an environment variable.
	/// </summary>
	internal class VisualStudioPackage : IPackage
	{
		private IAssemblyBrowser assemblyBrowser;
		private ICommandBarManager commandBarManager;

		private ICommandBarSeparator separator1;
		private ICommandBarSeparator separator2;
		private ICommandBarSeparator separator3;
		private ICommandBarSeparator separator4;
		private ICommandBarSeparator separator5;
		
		private ICommandBarButton  toggleBreakpointButton;
		private ICommandBarButton  goToSourceCodeButton1;
		private ICommandBarButton  goToSourceCodeButton2;
		private ICommandBarButton  goToSourceCodeButton3;
		private ICommandBarButton  goToSourceCodeButton4;
		private ICommandBarButton  goToSourceCodeButton5;

		private global::Reflector.CodeModel.IAssemblyCache assemblyCache;

		/// <summary>
		/// The three services are looked up by type and cast directly. A separator and a "Go To
		/// Source Code" button are added to each of five declaration command bars, and the
		/// breakpoint button is added to the method bar only.
		/// </summary>
		public void Load(IServiceProvider serviceProvider)
		{
			commandBarManager = (ICommandBarManager) serviceProvider.GetService(typeof(ICommandBarManager));
			assemblyBrowser = (IAssemblyBrowser) serviceProvider.GetService(typeof(IAssemblyBrowser));
			assemblyCache = (global::Reflector.CodeModel.IAssemblyCache) serviceProvider.GetService(typeof(global::Reflector.CodeModel.IAssemblyCache));
			
			separator1 	= commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddSeparator();
			separator2 	= commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.AddSeparator();
			separator3 	= commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.AddSeparator();
			separator4 	= commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.AddSeparator();
			separator5 	= commandBarManager.CommandBars["Browser.EventDeclaration"].Items.AddSeparator();
			
			goToSourceCodeButton1 		= commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddButton 	("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton2 		= commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.AddButton		("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton3 		= commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.AddButton		("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton4 		= commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.AddButton	("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			goToSourceCodeButton5 		= commandBarManager.CommandBars["Browser.EventDeclaration"].Items.AddButton		("Go To Source Code", GoToSourceCodeImage, new EventHandler(GoToSourceCode_Click));
			
			toggleBreakpointButton 		= commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.AddButton	("Toggle &Breakpoint", ToggleBreakpointImage, new EventHandler(ToggleBreakpoint_Click));
		}

		/// <summary>
		/// Removes exactly the items Load stored, from the same command bars, so it relies on Load
		/// having run first.
		/// </summary>
		public void Unload()
		{
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(separator1);
			commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.Remove(separator2);
			commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.Remove(separator3);
			commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.Remove(separator4);
			commandBarManager.CommandBars["Browser.EventDeclaration"].Items.Remove(separator5);
			
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(goToSourceCodeButton1);
			commandBarManager.CommandBars["Browser.TypeDeclaration"].Items.Remove(goToSourceCodeButton2);
			commandBarManager.CommandBars["Browser.FieldDeclaration"].Items.Remove(goToSourceCodeButton3);
			commandBarManager.CommandBars["Browser.PropertyDeclaration"].Items.Remove(goToSourceCodeButton4);
			commandBarManager.CommandBars["Browser.EventDeclaration"].Items.Remove(goToSourceCodeButton5);
			
			commandBarManager.CommandBars["Browser.MethodDeclaration"].Items.Remove(toggleBreakpointButton);
		}

		/// <summary>
		/// Does nothing when no item is selected or the item is not a method with a type
		/// declaration for its owner. It reports an error box when no parent Visual Studio is
		/// found.
		/// </summary>
		private void ToggleBreakpoint_Click(object sender, EventArgs e)
		{
			object item = assemblyBrowser.ActiveItem;
			
			if (item == null)
			{
				return;
			}
				
			string function = toFunctionName(item);
			
			if (function == null)
			{
				return;
			}
				
			DTE dte = findParentDTE();
			
			if (dte == null)
			{
				System.Windows.Forms.MessageBox.Show("Couldn't find parent Visual Studio", "Visual Studio Not Found");
			}
			else
				VisualStudioUtilities.ToggleBreakpoint(dte, function);
		}

		/// <summary>
		/// Builds a dotted name by prefixing each enclosing type and its non-empty namespace in
		/// turn. For method Foo in Inner (empty namespace) nested in Outer (namespace N), the steps
		/// give "Inner.Foo" and then "N.Outer.Inner.Foo".
		/// </summary>
		private static string toFunctionName(object item)
		{
			IMethodDeclaration methodDeclaration = item as IMethodDeclaration;
			
			if (methodDeclaration == null)
			{
				return null;
			}
				
			ITypeDeclaration typeDeclaration = methodDeclaration.DeclaringType as ITypeDeclaration;
			
			if (typeDeclaration == null)
			{
				return null;
			}
				
			string name = methodDeclaration.Name;
			
			// Constructors and static constructors are named after their type, so a constructor of
			// type C in namespace N becomes "N.C.C".
			if (name == ".ctor" || name == ".cctor")
			{
				name = typeDeclaration.Name;
			}
	
			string function = name;
	
			// The loop ends when Owner is not an ITypeDeclaration, that is, at the outermost type.
			do
			{
				function = typeDeclaration.Name + "." + function;
				
				if (typeDeclaration.Namespace != null && typeDeclaration.Namespace.Length > 0)
				{
					function = typeDeclaration.Namespace + "." + function;
				}
				
				typeDeclaration = typeDeclaration.Owner as ITypeDeclaration;
			}
			while (typeDeclaration != null);
			
			return function;
		}

		/// <summary>
		/// Tries navigation by documentation identifier first. Any exception from that call starts
		/// the PDB fallback, and that exception's message is shown only if no sequence point is
		/// found.
		/// </summary>
		private void GoToSourceCode_Click(object sender, EventArgs e)
		{
			DTE dte = findParentDTE();
			
			if (dte == null)
			{
				System.Windows.Forms.MessageBox.Show("Couldn't find parent Visual Studio", "Visual Studio Not Found");
			}
			else
			{
				DocumentationKey docKey = new DocumentationKey(assemblyBrowser.ActiveItem);
				
				string cref = docKey.Identifier;

				try
				{
					VisualStudioUtilities.GoToSourceCode(dte, cref);
				}
				catch (Exception x)
				{
					// The debugger symbol path from the registry becomes the extra search path for
					// the PDB lookup. It may be null.
					string searchPath = findSymbolPath(dte);

					SequencePoint seqpt;

					try
					{
						seqpt = findFirstSequencePoint(assemblyBrowser.ActiveItem, searchPath);
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex);

						System.Windows.Forms.MessageBox.Show(ex.Message, "Source Code Not Found");
						return;
					}

					// When a first sequence point exists, its file must exist on disk before
					// Visual Studio is asked to open it at that line and column.
					if (seqpt != null)
					{
						Trace.WriteLine(String.Format("{0}({1},{2})", seqpt.File, seqpt.Line, seqpt.Column));
						
						string file = seqpt.File;
						
						if (File.Exists(file))
						{
							VisualStudioUtilities.GoToSourceCode(dte, seqpt.File, seqpt.Line, seqpt.Column);
						}
						else
						{
							string message = String.Format("Couldn't find source file at '{0}'", file);
							
							System.Windows.Forms.MessageBox.Show(message, "Source Code Not Found");
						}
					}
					else
					{
						// A COMException's message is replaced by a cref-specific message, and its
						// error code goes only to the trace output.
						string message = x.Message;
					
						COMException cx = x as COMException;
						
						if (cx != null)
						{
							Trace.WriteLine(cx.Message + ", ErrorCode=" + cx.ErrorCode);
							message = String.Format("Couldn't open cref '{0}' in solution", cref);
						}
						
						System.Windows.Forms.MessageBox.Show(message, "Source Code Not Found");
					}
				}
			}
		}

		/// <summary>
		/// Reads the SymbolPath value from the current user's "&lt;RegistryRoot&gt;\Debugger" key.
		/// It returns null when the key or the value is absent, and closes the key on every path.
		/// </summary>
		private static string findSymbolPath(DTE dte)
		{
			string key = Path.Combine(dte.RegistryRoot, "Debugger");

			RegistryKey regkey = Registry.CurrentUser.OpenSubKey(key);
			
			try
			{
				if (regkey != null)
				{
					return (string)regkey.GetValue("SymbolPath");
				}
			}
			finally
			{
				if (regkey != null)
					regkey.Close();
			}
			
			return null;
		}

		/// <summary>
		/// Returns the first sequence point of the selected method's PDB entry, or null for
		/// non-methods, methods without a MethodDef token, or methods without symbols or sequence
		/// points.
		/// </summary>
		private static SequencePoint findFirstSequencePoint(object item, string searchPath)
		{
			IMethodDeclaration methodDeclaration = item as IMethodDeclaration;
			
			if (methodDeclaration == null)
			{
				return null;
			}
				
			IModule module = getModule(methodDeclaration);
			// Environment variables in the module location are expanded so that the path can be
			// opened on disk.
			string location = Environment.ExpandEnvironmentVariables(module.Location);
			
			int token = getToken(methodDeclaration);
			
			if (token == -1)
			{
				return null;
			}

			SequencePoint[] sequencePoints = SymbolReader.GetSequencePoints(location, token, searchPath);
			
			if (sequencePoints == null)
			{
				return null;
			}
				
			// The loop returns on its first element, so an empty array falls through to null.
			foreach (SequencePoint seqpt in sequencePoints)
			{
				return seqpt;	//	find the first sequence point
			}
			
			return null;
		}

		/// <summary>
		/// Follows Owner links up through nested types until it reaches a non-type owner, and casts
		/// that owner to IModule.
		/// </summary>
		private static IModule getModule(IMethodDeclaration methodDeclaration)
		{
			object declaringType = methodDeclaration.DeclaringType;

			while (declaringType is ITypeDeclaration)
			{
				ITypeDeclaration typeDeclaration = (ITypeDeclaration)declaringType;

				declaringType = typeDeclaration.Owner;
			}

			return (IModule)declaringType;
		}

		/// <summary>
		/// Uses reflection to find the metadata token: it invokes each parameterless, int-returning
		/// instance method of the runtime object, in the order GetMethods yields them, and returns
		/// the first value that is a MethodDef token, or -1 if there is none.
		/// </summary>
		private static int getToken(IMethodDeclaration methodDeclaration)
		{
			Type methodDeclarationType = methodDeclaration.GetType();

			MethodInfo[] methodInfos = methodDeclarationType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

			foreach (MethodInfo methodInfo in methodInfos)
			{
				if (methodInfo.ReturnType != typeof(int))
					continue;

				if (methodInfo.GetParameters().Length != 0)
					continue;

				int token = (int) methodInfo.Invoke(methodDeclaration, null);

				// The top byte of a metadata token names its table, so masking with 0xFF000000 and
				// comparing with 0x06000000 keeps only MethodDef tokens. Any other int the methods
				// return is skipped.
				if ((token & 0xFF000000) != mdtMethodDef)
					continue;

				return token;
			}
			
			return -1;
		}

		private const int mdtMethodDef = 0x06000000;

		/// <summary>
		/// The parent window handle comes from an environment variable as a decimal string. A
		/// missing variable gives null, and Int32.Parse throws on a non-numeric value.
		/// </summary>
		private static DTE findParentDTE()
		{
			string value = Environment.GetEnvironmentVariable(ReflectorShared.WINDOW_HANDLE_VARIABLE_NAME);

			if (value == null)
			{
				return null;
			}
			
			int hwnd = Int32.Parse(value);
			
			return VisualStudioUtilities.FindDTEByWindowHandle(hwnd);
		}

		/// <summary>
		/// Loads a new image from the embedded resource each time it is read, and the resource is
		/// looked up relative to this type's namespace.
		/// </summary>
		private Image ToggleBreakpointImage
		{
			get
			{
				Type type = GetType();
				Stream stream = type.Assembly.GetManifestResourceStream(type, "ToggleBreakpoint.png");

				return Image.FromStream(stream);
			}
		}

		private Image GoToSourceCodeImage
		{
			get
			{
				Type type = GetType();
				Stream stream = type.Assembly.GetManifestResourceStream(type, "GoToSourceCode.png");

				return Image.FromStream(stream);
			}
		}
	}
}
