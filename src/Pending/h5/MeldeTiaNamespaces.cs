// Pending (H5): the namespaces MeldeTia.Diagnostics, MeldeTia.ComponentModel and MeldeTia.Win32 (owner H2) exist only so
// that PortableKeyModifiers.cs, whose usings name them, compiles. The owner's types replace these markers.
namespace MeldeTia.Diagnostics { static class PendingH5Marker { } }
namespace MeldeTia.ComponentModel { static class PendingH5Marker { } }
namespace MeldeTia.Win32 { static class PendingH5Marker { } }
