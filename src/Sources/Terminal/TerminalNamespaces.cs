// The terminal files name these namespaces in using directives but use no type from them
// (SharpGit is an unused using in Source/UI/Commands/Terminal/CommandLineAnalyzer.cs).
namespace GardaTec.PlatformManagement { }
namespace GardaTec.Preferences { }
namespace GardaTec.PropertyEditing { }
namespace GardaTec.Resources { }
namespace GardaTec.Tools.SyntaxHighlighting { }
namespace GardaTec.VisualStudioIntegration { }
namespace ZalmeZa.Core { }
namespace ZalmeZa.VisualStudioIntegration { }
namespace SharpGit { }
