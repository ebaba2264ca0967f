// Pending (H4 owns MarkerKind): the flags EclipseProject.ResolveLocation/GetValues use
// (Error = relative to the Build folder, Warning = keep a path that does not exist, Info = normalize "A = B" to "A=B").
[System.Flags]
public enum MarkerKind
{
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 4,
}
