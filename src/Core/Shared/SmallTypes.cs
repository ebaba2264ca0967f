using System;

/// <summary>How the path in <see cref="PathTransformArgs"/> is shown: Visible = the text before browsing (its directory
/// is the start folder, see PathTransformArgs.Transform), Hidden = the path chosen in the dialog.</summary>
public enum Visibility2
{
    Visible,
    Hidden,
}

/// <summary>The kind of handler of a debugger command (<see cref="CommandEntry.Handler"/>).</summary>
public enum BlockKind
{
    None,
}

/// <summary>Settings of a project (<see cref="ProjectOptions.Settings"/>), serialized with it.</summary>
[Serializable]
public class ProjectSettings
{
}

/// <summary>An entry of an <see cref="ItemList"/>, serialized with it.</summary>
[Serializable]
public class Item
{
}

namespace BSPEngine
{
    /// <summary>Flags of a toolchain; the linker-group flags wrap the libraries so that GNU ld resolves circular references.</summary>
    public class ToolFlags
    {
        public const string STARTLINKERGROUP = "-Wl,--start-group";
        public const string ENDLINKERGROUP = "-Wl,--end-group";

        public virtual bool EnableLinkerGroups { get; set; }
        public virtual string StartGroup => EnableLinkerGroups ? STARTLINKERGROUP : "";
        public virtual string EndGroup => EnableLinkerGroups ? ENDLINKERGROUP : "";
    }
}

namespace ZalmeZa.Editor.Interfaces
{
    /// <summary>A piece of a code annotation (text or glyph, see ITextBasedCodeAnnotationElement and IGlyphAnnotationElement).</summary>
    public interface IUniversalCodeAnnotationElement
    {
    }
}
