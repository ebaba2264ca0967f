// Namespaces that first-commit files import (PortableKeyModifiers.cs, WPF.cs, WPFLinearListEditor.cs,
// ConfigurationFileTemplate.cs, PortableFileDialogs.cs, AutoTypes.cs) although they use nothing from them today.
// Declaring them keeps those imports valid; types that belong there go into them.
namespace MeldeTia.ComponentModel { }
namespace MeldeTia.Diagnostics { }
namespace MeldeTia.Strings { }
namespace MeldeTia.Win32 { }
namespace ZalmeZa.Infrastructure { }
