/*
 * Reads or extracts resources embedded in a given type's assembly. Names are scoped by that type's
 * namespace, so "Default.html" looked up through SilverlightExecutor resolves to
 * SilverlightExecute.TestRunner.Default.html.
 */
using System;
using System.IO;
using System.Reflection;

namespace SilverlightExecute.TestRunner
{
	internal class ResourceUtilities
	{
		internal static string ReadAllText(Type type, string resourceName)
		{
			Stream stream = type.Assembly.GetManifestResourceStream(type, resourceName);
			using (StreamReader streamReader = new StreamReader(stream)) {
				return streamReader.ReadToEnd();
			}
		}

		internal static void Copy(Type type, string resourceName, string path)
		{
			Stream stream = type.Assembly.GetManifestResourceStream(type, resourceName);
			byte[] buffer = new byte[1024];
			// FileMode.Create overwrites an existing file; the copy runs in 1 KB chunks until Read
			// returns 0.
			using (stream)
			using (FileStream fileStream = new FileStream(path, FileMode.Create)) {
				while (true) {
					int bytesRead = stream.Read(buffer, 0, buffer.Length);
					if (bytesRead == 0) break;
					fileStream.Write(buffer, 0, bytesRead);
				}
			}
		}
	}
}
