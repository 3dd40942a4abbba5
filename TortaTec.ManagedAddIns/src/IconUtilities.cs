/*
 * Converts images and icons between System.Drawing types, shell icon handles and the OLE picture
 * objects that COM hosts accept. PrepareImage and PrepareMask crop any image to a 16x16 bitmap.
 * They use guessTransparentColor to pick a background colour from the corners, and PrepareMask
 * yields the matching black-and-white mask in which that background is white. GetImage and
 * GetIconFromFile load pictures from disk, taking the shell's small icon for .exe and .ico files.
 * ImageToStdPicture, CreatePictureDisp and GetIPictureDispFromImage2 are three separate routes to
 * an OLE picture: a reflective call into the VB6 compatibility library, a round trip through a
 * temporary BMP file read by oleaut32, and the protected AxHost helper.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

#endregion

namespace TortaTec.ManagedAddIns
{
	public class IconUtilities
	{
		/// <summary>
		/// Fills an SHFILEINFO structure for a path; only its hIcon field is read here, and that
		/// icon handle belongs to the caller and must be released with DestroyIcon.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Auto)]   
		private static extern IntPtr SHGetFileInfo(string pszPath, int dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, int uFlags);
		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);
		/// <summary>
		/// The file name is declared as object so interop passes it as a VARIANT; the returned
		/// HRESULT is turned into an exception by the public overload further down.
		/// </summary>
		[DllImport("oleaut32.dll",CharSet=CharSet.Auto,SetLastError=true)]   
		internal static extern int OleLoadPictureFile([In] Object fileName,[In,Out,MarshalAs(UnmanagedType.IDispatch)] ref Object iPictureDisp);

		private const int WM_QUERYENDSESSION = 22;
		private const int WM_ENDSESSION = 17;
		private const int FILE_ATTRIBUTE_NORMAL = 0x80;
		private const int SHGFI_ICON = 0x100;
		private const int SHGFI_SMALLICON= 1;
		private const int SHGFI_USEFILEATTRIBUTES = 0x10;

		/// <summary>
		/// Mirrors the shell's SHFILEINFO layout. The two fixed-size char buffers (256 and 80) must
		/// keep these lengths because Marshal.SizeOf of this struct is passed as the buffer size.
		/// CharSet.Auto matches the DllImport so both sides agree on character width.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]   
		private struct SHFILEINFO 
		{     
			public IntPtr hIcon;     
			public int iIcon;     
			public int dwAttributes;     
			[MarshalAs(UnmanagedType.ByValArray,SizeConst=256)]     
			public char[] szDisplayName;     
			[MarshalAs(UnmanagedType.ByValArray,SizeConst=80)]     
			public char[] szTypeName; 
		} 
	        

        
		public IconUtilities()
		{
		}

		/// <summary>
		/// Copies the top-left 16x16 pixels of the image into an opaque 24-bit bitmap and paints
		/// the background with transparentColor. There is no scaling, so a 32x32 source loses three
		/// quarters of its area and a 10x10 source is padded. Pixels that match the guessed
		/// background, are not fully opaque, or lie outside the source all become transparentColor.
		/// </summary>
		public static Bitmap PrepareImage(Image image, Color transparentColor)
		{
			Bitmap source = new Bitmap(image);
			Bitmap result = new Bitmap( 16 
									  , 16 
									 	 ,System.Drawing.Imaging.PixelFormat.Format24bppRgb);
		
			Color sourceTransparentColor = guessTransparentColor(source);

			for (int x = 0; x < result.Width; x++)
			{
				for (int y = 0; y < result.Height; y++)
				{
					// Starting from the background colour makes pixels beyond a smaller source
					// count as background.
					Color color = sourceTransparentColor;
				
					if (x < source.Width && y < source.Height)
						color = source.GetPixel(x,y);
				
					if (color != sourceTransparentColor && color.A == 255)
						result.SetPixel(x,y,color);
					else if ((transparentColor != sourceTransparentColor) && (color == transparentColor))
					{
						if (color.R > 0)
							result.SetPixel(x,y,Color.FromArgb(color.R - 1,color.G,color.B));
						else
							result.SetPixel(x,y,Color.FromArgb(color.R + 1,color.G,color.B));
					}
					else
						result.SetPixel(x,y,transparentColor);
				}
			}

			source.Dispose();
			return result;
		}                                                                        
		                                                                         
		/// <summary>
		/// Works like the other overload but keeps real alpha. The result is 32-bit ARGB, partly
		/// transparent pixels are copied unchanged, and opaque pixels matching the guessed
		/// background become Color.Transparent.
		/// </summary>
		public static Bitmap PrepareImage(Image image)                             
		{
			Bitmap source = new Bitmap(image);                                   
			Bitmap result = new Bitmap( 16  
				, 16 
				,System.Drawing.Imaging.PixelFormat.Format32bppArgb);

			Color sourceTransparentColor = guessTransparentColor(source);

			for (int x = 0; x < result.Width; x++)
			{
				for (int y = 0; y < result.Height; y++)
				{
					// Outside a smaller source the pixel defaults to Color.Transparent, whose
					// alpha of 0 sends it through the first branch unchanged.
					Color color = Color.Transparent;

					if (x < source.Width && y < source.Height)
						color = source.GetPixel(x,y);

					if (color.A < 255)
						result.SetPixel(x,y,color);
					else if (color != sourceTransparentColor)
						result.SetPixel(x,y,color);
					else
						result.SetPixel(x,y,Color.Transparent);
				}
			}                                                       

			source.Dispose();
			return result;
		}

		/// <summary>
		/// Builds a 16x16 mask over the same pixel grid as PrepareImage: white where the pixel is
		/// the guessed background, is not fully opaque or lies beyond the source, and black
		/// everywhere else.
		/// </summary>
		public static Bitmap PrepareMask(Image image)
		{
			Bitmap source = new Bitmap(image);
			Bitmap result = new Bitmap( 16
									  , 16 
									  , System.Drawing.Imaging.PixelFormat.Format24bppRgb);

			Color sourceTransparentColor = guessTransparentColor(source);

			for (int x = 0; x < result.Width; x++)
			{
				for (int y = 0; y < result.Height; y++)
				{
					Color color = sourceTransparentColor;

					if (x < source.Width && y < source.Height)
						color = source.GetPixel(x,y);

					Color maskColor = (color == sourceTransparentColor || color.A < 255) ? Color.White : Color.Black;

					result.SetPixel(x,y,maskColor);
				}
			}                                                       

			source.Dispose();
			return result;
		}

		/// <summary>
		/// Reads the four corners and returns the first equal pair, checked in the order
		/// top-left/top-right, top-right/bottom-left, bottom-left/bottom-right, falling back to the
		/// bottom-right corner; for example, corners red, blue, blue, green give blue.
		/// </summary>
		private static Color guessTransparentColor(Bitmap bitmap)
		{
			Color c1 = bitmap.GetPixel(0,0);
			Color c2 = bitmap.GetPixel(bitmap.Width - 1,0);
			Color c3 = bitmap.GetPixel(0,bitmap.Height - 1);
			Color c4 = bitmap.GetPixel(bitmap.Width - 1,bitmap.Height - 1);
			
			if (c1 == c2)
				return c1;
			else if (c2 == c3)
				return c2;
			else if (c3 == c4)
				return c3;
			else
				return c4;
		}                                                                

		/// <summary>
		/// The extension test lowercases the path, so ".ICO" also matches. Those files go through
		/// the shell's small icon; anything else is decoded by Image.FromFile with its embedded
		/// colour management applied.
		/// </summary>
		public static Image GetImage(string path)
		{                                                                        
			if (path.ToLower().EndsWith(".exe") || path.ToLower().EndsWith(".ico"))
				return IconUtilities.GetIconFromFile(path).ToBitmap();
			else
			{
				return Image.FromFile(path, true);
			}
		}                                                                        
		                                                                         
		/// <summary>
		/// Asks the shell for the small icon of the file; because SHGFI_USEFILEATTRIBUTES is not
		/// passed, the file itself is examined rather than only its name.
		/// </summary>
		public static Icon GetIconFromFile(string path)                            
		{                                                                        
			SHFILEINFO shinfo = new SHFILEINFO();                                
			IconUtilities.SHGetFileInfo(path, IconUtilities.FILE_ATTRIBUTE_NORMAL, ref shinfo, Marshal.SizeOf(shinfo), IconUtilities.SHGFI_ICON | IconUtilities.SHGFI_SMALLICON);     
			// Icon.FromHandle does not take ownership of the handle, so the icon is cloned into a
			// copy that owns its own handle before the shell's handle is destroyed on the next
			// line.
			Icon icon = (Icon) Icon.FromHandle(shinfo.hIcon).Clone();
			IconUtilities.DestroyIcon(shinfo.hIcon);
			return icon;
		}                                          

		/// <summary>
		/// Calls the static ImageToIPictureDisp of the VB6 support type by reflection, so there is
		/// no compile-time reference to that assembly. A temporary AssemblyResolve handler points
		/// the runtime at the runtime directory for it, and the finally block unhooks the handler
		/// even when loading or the call throws.
		/// </summary>
		public static stdole.StdPicture ImageToStdPicture(Image image)
		{
			VS2010Hack hack = null;
			Type type;
			stdole.StdPicture pict;
			try
			{ 
				hack = new VS2010Hack("Microsoft.VisualBasic.Compatibility"); 
				// Passing true makes GetType throw instead of returning null when the assembly or
				// type cannot be loaded.
				type = Type.GetType("Microsoft.VisualBasic.Compatibility.VB6.Support, Microsoft.VisualBasic.Compatibility, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", true);                                                                                                                                           
				pict = (stdole.StdPicture) type.InvokeMember( "ImageToIPictureDisp",BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static                                                                                                                                ,null
															, null
															, new object[]{image});                          
				
                return pict;                                                             
			}
			finally{ if (hack != null) hack.Dispose(); }                                                                                                                       
		} 
		
		/// <summary>
		/// Keeps an AssemblyResolve handler for one assembly name hooked from construction until
		/// Dispose, which is why ImageToStdPicture wraps it in try/finally.
		/// </summary>
		private class VS2010Hack : IDisposable
		{
			private string name;
			internal VS2010Hack(string name) 
			{ 
				this.name = name;
				AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			}   

			/// <summary>
			/// Answers only requests whose display name begins with the stored simple name followed
			/// by a comma, loading name.dll from the runtime directory. Other requests, and any
			/// load failure (after its error is traced), return null, so the runtime goes on to
			/// report its usual failure.
			/// </summary>
			private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
			{
				try
				{
					if (!args.Name.StartsWith(name + ",")) 
						return null;
					string path = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
					string fullPath = Path.Combine(path, name + ".dll");
					return Assembly.LoadFrom(fullPath);
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLine(e);
					return null;
				}
				
			}  
			public void Dispose()
			{
				// Removing a freshly built delegate works because delegates compare equal when
				// they wrap the same method on the same instance.
				AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
			}
		}                                            
		                                                                         
		/// <summary>
		/// Loads a picture file through oleaut32 and converts a failing HRESULT into the matching
		/// exception; success codes pass through and the filled-in object is returned.
		/// </summary>
		public static object OleLoadPictureFile(string fileName)                   
		{                                                                        
			Object picture = null;                                   
			Marshal.ThrowExceptionForHR(OleLoadPictureFile(fileName, ref picture));
			return picture;
		}                                          
		                                                                         
		/// <summary>
		/// Round-trips through a temporary file: GetTempFileName creates an empty file, Save
		/// overwrites it with BMP data, the OLE loader reads it back, and the file is deleted after
		/// loading.
		/// </summary>
		public static stdole.IPictureDisp CreatePictureDisp(Image image)           
		{                                                                        
			string fileName = System.IO.Path.GetTempFileName();                  
			image.Save(fileName, System.Drawing.Imaging.ImageFormat.Bmp);        
			stdole.IPictureDisp disp = (stdole.IPictureDisp) OleLoadPictureFile(fileName);     
			File.Delete(fileName);
			return disp;
		} 

		/// <summary>
		/// Converts in memory through the AxHost helper, with no temporary file and no reflection.
		/// </summary>
		public static stdole.IPictureDisp GetIPictureDispFromImage2(Image image)
		{
			return GraphicsConverter.GetIPictureDispFromImage(image);
		}

		/// <summary>
		/// Derives from AxHost to reach its protected static GetIPictureDispFromPicture; the
		/// private constructor passes the class id string that the AxHost base constructor
		/// requires.
		/// </summary>
		private class GraphicsConverter : System.Windows.Forms.AxHost
		{                                                                        

			private const string KM_BITMAPGUID = "D3E34B21-9D75-101A-8C3D-00AA001A1652";

			private GraphicsConverter() : base(KM_BITMAPGUID){}

			public static stdole.IPictureDisp GetIPictureDispFromImage(Image image)
			{
				return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
			}
		}     
	}                                                                        
}
