// Pending (H3, contract file src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs), as declared there.
internal interface ITarget
{
    IBitfieldRecord Source { get; }
    IBitFields Owner { set; }
    ulong? Version { set; }
}
