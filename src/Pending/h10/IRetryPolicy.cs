// Pending (src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs): the copy the DWARF files need. Drop this file when src/VisualStudioIntegration/PackageSource/CommandLineProvider/Interop.cs is in the build.
public interface IRetryPolicy
{
    SymbolObserver Decide(UnitHeader header, int attempt, int limit, ref bool cancel);
    bool ShouldRetry(UnitHeader header, System.Exception exception);
    void Log(string message);
}
