// Pending: namespaces other helpers own (H2: MeldeTia.Collections, MeldeTia.ComponentModel, Dravidor.ObjectSystem),
// named in usings of BSPEngine/ConfigurationFileTemplate.cs and ZalmeZa.Parsing/BuildLog/ParsedBuildMessage.cs only.
namespace MeldeTia.Collections { }
namespace MeldeTia.ComponentModel { }
namespace MeldeTia.Trees { }
namespace Dravidor.ObjectSystem { }
