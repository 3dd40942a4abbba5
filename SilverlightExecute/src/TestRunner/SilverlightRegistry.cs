/*
 * Locates the in-process server DLL registered for one COM class under HKEY_LOCAL_MACHINE and
 * returns its directory. FindVersion parses that directory's last name as a Version and turns any
 * failure into null.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace SilverlightExecute.TestRunner
{
  public class SilverlightRegistry
  {
    public static Version FindVersion()
    {
      try
      {
        string directory = FindDirectory();

        if (directory == null)
          return null;

        string versionString = System.IO.Path.GetFileName(directory);

        return new Version(versionString);
      }
      catch (Exception exception)
      {
        Trace.WriteLine(exception);
        return null;
      }
    }

    public static string FindDirectory()
    {
      string npctrlFile = findNpctrlFile();

      if (npctrlFile == null)
        return null;

      return System.IO.Path.GetDirectoryName(npctrlFile);
    }

    private static string findNpctrlFile()
    {
      string path = @"SOFTWARE\Classes\CLSID\{DFEAF541-F3E1-4c24-ACAC-99C30715084A}\InprocServer32";

      using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(path))
      {
        if (registryKey == null)
          return null;

        // The unnamed default value holds the DLL path, and a missing value gives null.
        return (string) registryKey.GetValue(null);
      }
    }
  }
}
