using System;
using System.Formats.Tar;
using System.IO;

// Reads a tar stream (ustar, GNU and pax long names) and writes its folders and files to an IFileStore.
// Links are not written. Progress is the position in SourceStream (the compressed file) when it is set.
public class EntryExtractor
{
    private readonly Stream _stream;
    private readonly IFileStore _dest;

    public Stream SourceStream;

    public EntryExtractor(Stream stream, IFileStore dest)
    {
        _stream = stream;
        _dest = dest;
    }

    public void Extract(bool ignoreTimestamps)
    {
        using (var reader = new TarReader(_stream, true))
        {
            TarEntry entry;
            while ((entry = reader.GetNextEntry()) != null)
            {
                var time = entry.ModificationTime.UtcDateTime;
                if (entry.EntryType == TarEntryType.Directory)
                    _dest.CreateDirectory(entry.Name, ignoreTimestamps ? default(DateTime) : time);
                else if (entry.EntryType == TarEntryType.RegularFile || entry.EntryType == TarEntryType.V7RegularFile || entry.EntryType == TarEntryType.ContiguousFile)
                {
                    bool written = false;
                    using (var output = _dest.CreateFile(entry.Name))
                    {
                        if (output != null && entry.DataStream != null)
                        {
                            entry.DataStream.CopyTo(output);
                            written = true;
                        }
                    }
                    if (written && !ignoreTimestamps)
                        _dest.SetFileWriteTime(entry.Name, time);
                }
                else
                    continue;

                if (SourceStream != null && SourceStream.CanSeek)
                    _dest.ReportProgress(entry.Name, SourceStream.Position, SourceStream.Length);
            }
        }
    }
}
