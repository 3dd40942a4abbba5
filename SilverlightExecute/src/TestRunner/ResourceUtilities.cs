/*
 * Reads embedded resources from the assembly that holds a given type, with names scoped by that
 * type's namespace. ReadAllText returns a resource as a string, and Copy writes one to a file byte
 * for byte, creating or overwriting the file.
 */
using System;
using System.IO;

namespace SilverlightExecute.TestRunner
{
  internal class ResourceUtilities
  {
    internal static string ReadAllText(Type type, string resourceName)
    {
      // A resource that is not found gives a null stream, and the StreamReader constructor then
      // throws.
      Stream stream = type.Assembly.GetManifestResourceStream(type, resourceName);
      using (StreamReader streamReader = new StreamReader(stream))
      {
        return streamReader.ReadToEnd();
      }
    }

    internal static void Copy(Type type, string resourceName, string path)
    {
      Stream stream = type.Assembly.GetManifestResourceStream(type, resourceName);
      byte[] buffer = new byte[1024];

      using (stream)
      using (FileStream fileStream = new FileStream(path, FileMode.Create))
      {
        while (true)
        {
          // Read may return fewer bytes than were asked for, and only 0 means the end.
          int count = stream.Read(buffer, 0, buffer.Length);
          if (count == 0)
            break;

          fileStream.Write(buffer, 0, count);
        }
      }
    }
  }
}
