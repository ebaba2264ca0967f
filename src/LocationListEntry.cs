/*
 * Describes one address range of a location list and where its expression bytes sit in the stream.
 * A Start and End that are both all-ones mark a default or base-address entry.
 */
using ZalmeZa.ELFParser;

public struct LocationListEntry
{
    public ulong Start;
    public ulong End;
    public long StreamOffset;
    public int Length;
    public byte[] Expression;

    public const ulong MaxAddress = 0xFFFFFFFFFFFFFFFF;

    public LocationListEntry(ulong start, ulong end, long streamOffset, int length, byte[] data)
    {
        Start = start;
        End = end;
        StreamOffset = streamOffset;
        Length = length;
        Expression = data;
    }

    public bool IsBaseAddress => (Start == MaxAddress) && (End == MaxAddress);

    public override string ToString() => $"0x{Start:x8}-0x{End:x8}: {Length} bytes";

    /// <summary>
    /// The range is half-open: with Start 0x100 and End 0x110, 0x10F matches but 0x110 does not.
    /// </summary>
    public bool Contains(ulong programCounter) => (programCounter >= Start) && (programCounter < End);
}
