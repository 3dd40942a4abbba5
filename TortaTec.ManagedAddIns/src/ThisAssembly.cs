/// <summary>
/// Holds the assembly's identity and build metadata (version strings, name, configuration,
/// strong-name public key and token, root namespace) as internal constants, which the compiler
/// inlines where they are used, so other code can read them without reflection. The private
/// constructor keeps the class from being instantiated.
/// </summary>
internal sealed class ThisAssembly {
    internal const string AssemblyVersion = "0.0.0.0";
    internal const string AssemblyFileVersion = "0.0.720.9366";
    internal const string AssemblyInformationalVersion = "0.0.720+g9624dd1afa";
    internal const string AssemblyName = "TortaTec.ManagedAddIns";
    internal const string AssemblyConfiguration = "Debug";
    internal const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100e7e72b9a9f7041296d5ec12e1f094c5115b781bee64c79712c9d5146143bb4ab401dbb8f0a7f6461b1ac01d3d9ceb08f01441a032def42cf48aa58ebc3b6ef14b58445cd1f17f5123b8ecfae14c65e1d1995f2663963bc8acad99f3892afd5985a0705648751191adf8a24bba48cb8241c298fb1f8d43f75f152ca24027e32e2";
    internal const string PublicKeyToken = "a932178776bd7b36";
    internal const string RootNamespace = "TortaTec.ManagedAddIns";
    private ThisAssembly() {
    }
}
