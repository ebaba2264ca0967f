using System;

// Enums that the contract files (ESPFetcher.2.cs, Interop.cs) and their implementers name.
// Members are the ones the callers use.

public enum Alignment2 { Left, Center, Right }

public enum BuildState { None }

[Flags]
public enum ClipboardFormats { None = 0, Text = 1, Html = 2 }

[Flags]
public enum EditorFeatures
{
    None = 0,
    Basic = 0x1,
    Completion = 0x2,
    Diagnostics = 0x4,
    Overlays = 0x8,
    Search = 0x10,
    Snippets = 0x20,
    Rulers = 0x40,
    Folding = 0x80,
    Bookmarks = 0x100,
    Minimap = 0x200,
    Navigation = 0x400,
}

public enum FlagKind { None }


public enum Justification { None }

public enum Orientation2 { Horizontal, Vertical }

[Flags]
public enum PathOptions { None = 0, Relative = 1, Normalized = 2, Canonical = 4 }

public enum PriorityLevel { None }

public enum Severity { None, Hint, Warning, Error, Overlay }

public enum SinkState { None }

public enum Stage { None }

public enum Toggle { None }

public enum TokenCategory { None, Comment, Keyword }

public enum ViewFlags { None }

// Line ending and indentation kinds (HorizontalScrollBarTray, EditorDocument.ConvertWhitespace):
// Monday = unchanged, Tuesday = CRLF, Wednesday = LF, Thursday = tabs, Friday = spaces.
public enum Weekday { Monday, Tuesday, Wednesday, Thursday, Friday }

public enum WrapMode { None }

public enum RenderOptions3 { None }
