/*
 * Extracts zip archives with SharpZipLib, either one named entry into a given file or every file
 * entry into a directory tree. Each entry is read fully into a buffer sized from its recorded size
 * before it is written. GetOutputPath keeps every extracted path inside the target directory.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace AlneRio.Services.Reflector {
	class ZipUtilities {
		internal static void UnzipFile(string zip, string entry, string file) {
			ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip);
			ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry = zipFile.GetEntry(entry);
			int size = (int) zipEntry.Size;
			byte[] buffer = new byte[size];
			using (Stream stream = zipFile.GetInputStream(zipEntry)) {
				int n = 0;
				// Read may return fewer bytes than requested, so the loop runs until size bytes
				// are in. A zero read before that means the entry is shorter than its recorded
				// size.
				while (n < size) {
					int read = stream.Read(buffer, n, size - n);
					if (read == 0)
						throw new EndOfStreamException(zipEntry.Name);
					n += read;
				}
			}
			using (Stream stream = File.Create(file)) {
				stream.Write(buffer, 0, size);
			}
			zipFile.Close();
		}

		internal static void UnzipFiles(string zip, string dir) {
			ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip);
			foreach (ZipEntry zipEntry in zipFile) {
				if (zipEntry.IsFile) {
					int size = (int) zipEntry.Size;
					byte[] buffer = new byte[size];
					using (Stream stream = zipFile.GetInputStream(zipEntry)) {
						int n = 0;
						while (n < size) {
							int read = stream.Read(buffer, n, size - n);
							if (read == 0)
								throw new EndOfStreamException(zipEntry.Name);
							n += read;
						}
					}
					string outfile = GetOutputPath(dir, zipEntry.Name);
					string outdir = Path.GetDirectoryName(outfile);
					// Creates any subdirectories the entry name implies before the file is
					// written.
					Directory.CreateDirectory(outdir);
					using (Stream stream = File.Create(outfile)) {
						stream.Write(buffer, 0, size);
					}
				}
			}
			zipFile.Close();
		}

		/// <summary>
		/// Resolves the entry name against the absolute base directory and rejects any result
		/// outside it. For example, with base C:\out\ the name a/../../x resolves to C:\x and
		/// throws.
		/// </summary>
		private static string GetOutputPath(string dir, string name) {
			string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
			// The trailing separator stops a sibling such as C:\output from passing the prefix
			// check for C:\out.
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseDir += Path.DirectorySeparatorChar;
			string outfile = Path.GetFullPath(Path.Combine(baseDir, name.Replace('/', '\\')));
			if (!outfile.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Zip entry lies outside the target directory: " + name);
			return outfile;
		}
	}
}
