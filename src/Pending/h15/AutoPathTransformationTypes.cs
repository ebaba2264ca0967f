// Pending (H15): AutoPathTransformationTypes from Controls/PortableGUI/Controls/Lists/WPFLinearListEditor.cs (out of the build).
// The path transformations FileSelector, FolderSelector and ExpandableListEditor allow.
using System;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    [Flags]
    public enum AutoPathTransformationTypes
    {
        None = 0,
        SubstituteVariables = 1,
        SubstituteSysroot = 2,
        SubstituteSysrootAndVariables = 3,
        Default = SubstituteVariables,
    }
}
