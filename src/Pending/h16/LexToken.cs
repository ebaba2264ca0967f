// Pending (H16): the plain declaration the contract files (ESPFetcher.2.cs, Interop.cs) name; the real one is in
// src/Source/Editor/LexToken.cs, still out of the build. Delete this file when that one is in.
public struct LexToken { }
