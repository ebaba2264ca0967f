// Pending: namespaces other helpers own (H2: MeldeTia.Collections, MeldeTia.ComponentModel, Dravidor.ObjectSystem;
// MeldeTia.Trees has no owner yet), named only in usings of BSPEngine/ConfigurationFileTemplate.cs and
// ZalmeZa.Parsing/BuildLog/ParsedBuildMessage.cs. Empty declarations are enough for those usings.
namespace MeldeTia.Collections { }
namespace MeldeTia.ComponentModel { }
namespace MeldeTia.Trees { }
namespace Dravidor.ObjectSystem { }
