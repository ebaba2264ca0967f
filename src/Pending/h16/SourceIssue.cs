// Pending (H16): the plain declaration the contract files (ESPFetcher.2.cs, Interop.cs) name; the real one is in
// src/Sources/Backend/BackEnd/Infrastructure/StackTrace.cs, still out of the build. Delete this file when that one is in.
public class SourceIssue { }
