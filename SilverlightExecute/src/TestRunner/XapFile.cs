/*
 * Writes a zip package. The constructor creates the file, which fails if it already exists because
 * of CreateNew, and starts a manifest. Each AddAssembly call adds an AssemblyPart to the manifest
 * and writes the assembly bytes as a zip entry named fileName. Dispose writes the manifest last as
 * AppManifest.xaml and then closes the zip and file streams, so it must come after every assembly
 * has been added.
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

    public XapFile(
      string file,
      string entryPointAssembly,
      string entryPointType,
      Version runtimeVersion)
    {
      fileStream = new FileStream(file, FileMode.CreateNew);
      zipOutputStream = new ZipOutputStream(fileStream);
      appManifest = new AppManifest(entryPointAssembly, entryPointType, runtimeVersion);
    }

    public void Dispose()
    {
      writeAppManifest();

      zipOutputStream.Close();
      fileStream.Close();
    }

    private void writeAppManifest()
    {
      ZipEntry appManifestEntry = new ZipEntry("AppManifest.xaml");
      zipOutputStream.PutNextEntry(appManifestEntry);

      appManifest.DeploymentDocument.Save(zipOutputStream);
    }

    public void AddAssembly(
      string assemblyFile,
      string fileName)
    {
      // The manifest part name is the file name without its extension, so "Tests.dll" gives
      // "Tests".
      string assemblyName = Path.GetFileNameWithoutExtension(fileName);
      appManifest.AddAssemblyPart(assemblyName, fileName);

      ZipEntry zipEntry = new ZipEntry(fileName);
      byte[] content = File.ReadAllBytes(assemblyFile);

      zipOutputStream.PutNextEntry(zipEntry);
      zipOutputStream.Write(content, 0, content.Length);
    }

    public void AddAssembly(
      Stream stream,
      string fileName)
    {
      string assemblyName = Path.GetFileNameWithoutExtension(fileName);
      appManifest.AddAssemblyPart(assemblyName, fileName);

      ZipEntry zipEntry = new ZipEntry(fileName);
      zipOutputStream.PutNextEntry(zipEntry);

      byte[] buffer = new byte[1024];

      // Copies the stream in 1024-byte chunks until Read returns 0. The caller's stream is left
      // open.
      while (true)
      {
        int count = stream.Read(buffer, 0, buffer.Length);

        if (count == 0)
          return;

        zipOutputStream.Write(buffer, 0, count);
      }
    }
  }
}
