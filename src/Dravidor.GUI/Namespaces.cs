// Namespaces that first-commit files name in using directives (WPFLinearListEditor.cs, ResidentProgressItemViewModel.cs,
// smartsuggestionlistpopup.xaml.cs, ConfigurationFileTemplate.cs, ParsedBuildMessage.cs) but whose types were not part of the first commit and are not used by them.
namespace Dravidor.GUI.WPF.Converters { }
namespace Dravidor.GUI.WPF.Rendering { }
namespace Dravidor.GUI.Portable.Rendering.Helpers { }
namespace Dravidor.GUI.WPF.Commands { }
namespace Dravidor.GUI.WPF.Markup { }
namespace Dravidor.GUI.WPF.AdvancedEditor.Native { }
namespace MeldeTia.Interfaces { }
namespace MeldeTia.Trees { }
