// Stand-in for Visual Studio's automation API of version 8.0 (EnvDTE80): the version the add-in names.
using System.Reflection;

[assembly: AssemblyVersion("8.0.0.0")]
