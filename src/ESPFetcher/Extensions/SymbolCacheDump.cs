using System;
using System.IO;

/// <summary>
///     Writes a readable dump of a symbol cache volume while it is loaded (see <see cref="SymbolCache.OpenSymbolFile"/>):
///     where each part of the volume lies in the file, the totals and the indexed files with their timestamps.
/// </summary>
public class VolumeDump : IDisposable
{
    /// <summary>The parts of a volume.</summary>
    public enum ygi
    {
        e8g,
        ttb,
        enf,
        t34,
        nn4,
        vx1,
        gqg,
        o64,
    }

    /// <summary>
    /// Indexed by the ygi value, so the entries must stay in the same order as the enum members.
    /// </summary>
    private static readonly string[] SectionNames =
    {
        "File table", "Symbol table", "File timestamps", "Child mask",
        "Symbols of each file", "Files of each symbol", "Child index", "Language index",
    };

    private readonly Stream m_Stream;
    private readonly StreamWriter m_Writer;

    public VolumeDump(Stream stream, string dumpPath)
    {
        m_Stream = stream;
        // Passing false overwrites an existing dump file instead of appending to it.
        m_Writer = new StreamWriter(dumpPath, false);
    }

    /// <summary>Notes where the part read until the result is disposed lies.</summary>
    public IDisposable BeginSection(ygi section)
    {
        // The logged size is how far the stream advanced before the result is disposed, so the
        // part's reads must happen inside that scope.
        long start = m_Stream.Position;
        return new ActionDisposable(() => WriteLine(string.Format("{0}: offset {1}, {2} bytes", SectionNames[(int)section], start, m_Stream.Position - start)));
    }

    public void WriteLine(string line)
    {
        m_Writer.WriteLine(line);
    }

    /// <summary>Lists the files of the volume with their timestamps.</summary>
    public void WriteFiles(SymbolIndex fileTable, OffsetTable fileTimes)
    {
        for (int fileId = 0; fileId < fileTimes.Count; fileId++)
        {
            // A zero timestamp marks a file ID with no file in this volume, so it is not listed.
            if (fileTimes[fileId] == 0)
                continue;
            var key = fileTable.GetValue(fileId, Direction.Backward);
            // Timestamps are seconds since the Unix epoch. A key with no names prints an empty
            // path.
            WriteLine(string.Format("File #{0}: {1} @ {2:u}", fileId, key.NamesUsed == 0 ? null : key.ToDocumentPath().ToString(), DateTime.UnixEpoch.AddSeconds(fileTimes[fileId])));
        }
    }

    public void Dispose()
    {
        m_Writer.Dispose();
    }
}
