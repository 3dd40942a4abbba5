// Stand-in for .NET Reflector (Reflector.exe): the version AlneRio's ReflectorService accepts.
using System.Reflection;

[assembly: AssemblyVersion("7.0.0.0")]
