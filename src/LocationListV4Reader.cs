/*
 * Reads a pre-version-5 DWARF location list at a stream offset and returns its entries with
 * absolute addresses. Each record is a begin/end pair of defaultAddressSize bytes. A pair of zeros
 * ends the list, and a begin equal to the all-ones selector makes end the new base address. Any
 * other pair is followed by a two-byte expression length and the expression.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ZalmeZa.ELFParser;

public class LocationListV4Reader : ITokenRunner
{
    private readonly DecodingHelpers.DwarfStreamReader stream;
    private readonly int defaultAddressSize;
    private ulong baseAddressSelector = ulong.MaxValue;
    internal LocationListV4Reader(DecodingHelpers.DwarfStreamReader stream, int defaultAddressSize)
    {
        this.stream = stream;
        this.defaultAddressSize = defaultAddressSize;
        // For sizes below 8, the selector is the all-ones value of that width; for example, size 4
        // gives 0xFFFFFFFF.
        if (defaultAddressSize < 8)
            baseAddressSelector = (1ul << defaultAddressSize * 8) - 1;
    }

    public LocationListEntry[] Run(long offset, ulong baseAddress, bool readProgram)
    {
        // Returns null, not an empty array, when there is no stream or the offset is negative.
        if (this.stream == null || offset < 0)
            return null;

        var entries = new List<LocationListEntry>();

        this.stream.Position = offset;

        while (!this.stream.HasReached_EOF)
        {
            var begin = this.stream.ReadIntegralValue(defaultAddressSize);
            var end = this.stream.ReadIntegralValue(defaultAddressSize);

            if (begin == 0 && end == 0)
                break; //End of list

            if (begin == baseAddressSelector)
            {
                //A new base address offset
                baseAddress = end;
            }
            else
            {
                ushort length = this.stream.ReadUInt16();
                long programOffset = this.stream.Position;

                byte[] program = null;

                // With readProgram false, the expression bytes are skipped and the entry keeps
                // only their offset and length.
                if (readProgram)
                {
                    program = new byte[length];
                    if (this.stream.Read(program, 0, program.Length) != program.Length)
                        throw new IOException(string.Format("Failed to read {0} bytes from {1}", program.Length, this.stream));
                }
                else
                {
                    this.stream.Position = programOffset + length;
                }

                // Base 0x8000 with the pair 0x10, 0x20 yields [0x8010, 0x8020).
                entries.Add(new LocationListEntry(baseAddress + begin, baseAddress + end, programOffset, length, program));
            }
        }
        return entries.ToArray();
    }
}
