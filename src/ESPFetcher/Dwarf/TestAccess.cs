// The tests (tests/Tests.csproj) call the DWARF readers' internal entry points (DebugSymbolFile.Create, FileTable2.ReadLineProgram, the location list readers...).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
