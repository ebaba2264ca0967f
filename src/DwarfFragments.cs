/// <summary>
/// Offsets are relative to a debug symbol file's compile unit; ToString adds the unit's BaseOffset
/// to each one and prints them in hex.
/// </summary>
public struct DebugRange {

    public readonly DebugSymbolFile Unit;
    public readonly int StartOffset, EndOffset;

    public DebugRange(DebugSymbolFile unit, int start, int end) {

        Unit = unit;
        StartOffset = start;
        EndOffset = end;
	}

    public override string ToString() {
        return string.Format("{0}: {1:x} -> {2:x}", Unit, StartOffset +
        Unit.CompileUnit.BaseOffset, EndOffset + Unit.CompileUnit.BaseOffset);
    }
}
