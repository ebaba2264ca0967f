// Pending: copy of the declaration in src/Core/Core/Shared/SharedInterfaces.cs, still out of the build (it needs
// H1/H2 GUI types). The build leaves this file out while SharedInterfaces.cs is compiled (target H8PendingContracts
// in Dravidor.csproj); delete it when that file comes in.
using ZalmeZa.Documents;

public interface IPathResolver3
{
    DocumentPath Resolve(string path);
}
