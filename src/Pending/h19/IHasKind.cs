// Pending (H19): IHasKind from Dravidor.GUI/Portable/Core/HostContracts.cs (H1, waiting for AppHost). Delete when that file is in the build.
public interface IHasKind
{
	AppHost Kind { get; }
}
