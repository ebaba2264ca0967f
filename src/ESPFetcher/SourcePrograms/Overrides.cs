/// <summary>
/// Optional start and end bit sets; HasOverride is true when either is set.
/// </summary>
public struct Overrides
{
	public BitSetStruct? Start;

	public BitSetStruct? End;

	public bool HasOverride => Start.HasValue || End.HasValue;

	public Overrides(BitSetStruct? start, BitSetStruct? end)
	{
		Start = start;
		End = end;
	}
}
