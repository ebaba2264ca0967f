// Pending: copy of the declaration in src/QualeLin_-ZalbeTra-and-Re-renderer-0.8-version-/ESPFetcher_dist/Sources/AsyncFileWriter.cs
// (still out), for the [MethodTag] marks in SerializationUtils.cs. The build leaves this file out while
// AsyncFileWriter.cs is compiled (target H8PendingContracts in Dravidor.csproj).
using System;

[AttributeUsage(AttributeTargets.Method)]
public class MethodTagAttribute : Attribute { }
