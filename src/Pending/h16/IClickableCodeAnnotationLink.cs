// Pending (H16): the plain declaration the contract files (ESPFetcher.2.cs, Interop.cs) name; the real one is in
// src/ZalmeZa.Editor/Interfaces/IClickableCodeAnnotationLinks.cs, still out of the build. Delete this file when that one is in.
namespace ZalmeZa.Editor.Interfaces
{
    public interface IClickableCodeAnnotationLink { }
}
