/*
 * Writes an application package as a zip archive. Assemblies are written as entries while the
 * caller adds them, and each one is also recorded in an AppManifest. Dispose then writes that
 * manifest as the final AppManifest.xaml entry and closes the archive, so it must run exactly once
 * after the last assembly is added.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace SilverlightExecute.TestRunner
{
	public class XapFile : IDisposable
	{
		private FileStream fileStream;
		private ZipOutputStream zipOutputStream;
		private AppManifest appManifest;

		public XapFile(string file, string entryPointAssembly, string entryPointType, Version runtimeVersion)
		{
			// CreateNew fails if the file already exists; callers delete any old package first.
			fileStream = new FileStream(file, FileMode.CreateNew);
			zipOutputStream = new ZipOutputStream(fileStream);
			appManifest = new AppManifest(entryPointAssembly, entryPointType, runtimeVersion);
		}

		public void Dispose()
		{
			// The manifest goes last because it lists every part added so far; closing the zip
			// stream finishes the archive before the file is closed.
			writeAppManifest();
			zipOutputStream.Close();
			fileStream.Close();
		}

		private void writeAppManifest()
		{
			ZipEntry zipEntry = new ZipEntry("AppManifest.xaml");
			zipOutputStream.PutNextEntry(zipEntry);
			appManifest.DeploymentDocument.Save(zipOutputStream);
		}

		public void AddAssembly(string assemblyFile, string fileName)
		{
			// The entry name equals the manifest Source, so the manifest points at the entry
			// written below.
			string name = Path.GetFileNameWithoutExtension(fileName);
			appManifest.AddAssemblyPart(name, fileName);

			ZipEntry zipEntry = new ZipEntry(fileName);
			byte[] bytes = File.ReadAllBytes(assemblyFile);
			zipOutputStream.PutNextEntry(zipEntry);
			zipOutputStream.Write(bytes, 0, bytes.Length);
		}

		public void AddAssembly(Stream stream, string fileName)
		{
			string name = Path.GetFileNameWithoutExtension(fileName);
			appManifest.AddAssemblyPart(name, fileName);

			ZipEntry zipEntry = new ZipEntry(fileName);
			zipOutputStream.PutNextEntry(zipEntry);
			
			// Copies the stream into the current entry in 1 KB chunks until it is exhausted.
			byte[] buffer = new byte[1024];
			while (true) {
				int bytesRead = stream.Read(buffer, 0, buffer.Length);
				if (bytesRead == 0) break;
				zipOutputStream.Write(buffer, 0, bytesRead);
			}
		}
	}
}
