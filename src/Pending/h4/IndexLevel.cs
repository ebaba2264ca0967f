// Pending (H3, contract file src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs), as declared there.
public enum IndexLevel : int
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Eight = 8,
    Nine = 9,
}
