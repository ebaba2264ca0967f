/*
 * Detects an archive's format from its first four bytes and streams its entries into an
 * IFileStore. Gzip data is decompressed in-process, and zip archives are read entry by entry with
 * progress reports. Bzip2 and xz data are piped through an external decompressor, whose standard
 * output is read as the entry stream. In that path, one thread feeds the compressed file to the
 * tool's standard input while the calling thread parses its output, and the tool is killed when
 * extraction ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

public class ArchiveExtractor
{
    #region Static part
    public const string DecompressArguments = "-c -d";

    public static void ExtractGzip(Stream str, IFileStore dest)
    {
        // leaveOpen is true, so disposing the GZipStream leaves the caller's stream open.
        using (var gzip = new GZipStream(str, CompressionMode.Decompress, true))
        {
            var extractor = new EntryExtractor(gzip, dest);
            extractor.SourceStream = str;
            extractor.Extract(false);
        }
    }

    /// <summary>
    /// Matches PathRewriteHandler and drops everything up to the first separator: "pkg/a/b" becomes
    /// "a/b", and a path without separators is unchanged. dir is not used.
    /// </summary>
    public static void StripFirstSegment(string dir, ref string path)
    {
        //Keep the path relative to package root
        var idx = path.IndexOfAny(new[] { '\\', '/' });
        if (idx != -1)
            path = path.Substring(idx + 1);
    }

    public static void ExtractZip(Stream str, IFileStore dest)
    {
        ZipArchiveReader r = new ZipArchiveReader(str);
        // Sum of the sizes of the file entries already passed, skipped ones included. Progress is
        // reported as that sum plus the offset within the current entry, against the archive's
        // TotalSize.
        long total = 0;
        
        foreach (var fp in r.Files)
        {
            if (fp.relativePath != null)
            {
                if (fp.IsDirectory)
                    dest.CreateDirectory(fp.relativePath, default(DateTime));
                else
                {
                    // CreateFile returns null for entries it skips; their size still counts toward
                    // total.
                    using (var outStream = dest.CreateFile(fp.relativePath))
                    {
                        if (outStream != null)              //skip downloaded files
                        {
                            r.Extract(fp, outStream, new ZipArchiveReader.ZipProgressCallback((offset, len) =>
                            {
                                dest.ReportProgress(fp.relativePath, total + (long)offset, (long)r.TotalSize);
                            }));
                        }
                    }
                    total += (long)fp.Size;
                }
            }
        }
    }

    public static void ExtractViaProcess(FileStream fs, IFileStore writer, IOperationContext log, string toolPath, string toolArguments, bool createInPipe)
    {
        // Output and error are always redirected, input only when createInPipe is set; without it,
        // nothing is written to the tool.
        var p = Process.Start(new ProcessStartInfo(toolPath, toolArguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = createInPipe,
        });

        bool localCancel = false;
        // Each stderr line is logged at Info; a null Data marks the end of the stream.
        p.ErrorDataReceived += (object o, DataReceivedEventArgs e) =>
        {
            if (e.Data != null)
            {
                if (log != null)
                    log.ReportDebugLine(e.Data, LogLevel.Info);
            }
        };
        p.BeginErrorReadLine();
        try
        {
            if (createInPipe)
            {
                // Feeds 1 MiB chunks until end of file, an abort request or localCancel, then
                // closes standard input so the tool sees the end of input and can finish its
                // output.
                new Thread(() =>
                {
                    try
                    {
                        byte[] buf = new byte[1024 * 1024];
                        while (true)
                        {
                            int l = fs.Read(buf, 0, buf.Length);
                            if (l <= 0 || log != null && log.AbortRequested || localCancel)
                                break;

                            p.StandardInput.BaseStream.Write(buf, 0, l);
                        }
                        p.StandardInput.BaseStream.Close();
                    }
                    catch (Exception e)
                    {
                        if (log != null)
                            log.AttachException(e, "failed to feed compressed data to bzip2");
                    }
                }).Start();
            }

            // FullReadStream makes each read fill the requested count unless the tool's output
            // ends, since pipe reads may return fewer bytes.
            var extractor = new EntryExtractor(new FullReadStream(p.StandardOutput.BaseStream), writer);
            extractor.SourceStream = fs;
            extractor.Extract(false);
        }
        finally
        {
            // Stops the feeder at its next chunk and kills a tool that is still running, for
            // example after extraction threw.
            localCancel = true;
            try
            {
                if (!p.HasExited)
                    p.Kill();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads the 4-byte signature and rewinds, so the chosen extractor sees the whole stream; fewer
    /// than 4 bytes throws. Gzip and zip are matched on two bytes, the external-tool formats on all
    /// four.
    /// </summary>
    public static void Extract(FileStream zipStream, ExtractionWriter dest, IOperationContext log, string psWorkDir)
    {
        byte[] sig = new byte[4];
        if (zipStream.Read(sig, 0, 4) != 4)
            throw new Exception("Cannot read package signature");
        zipStream.Seek(0, SeekOrigin.Begin);

        if (sig[0] == 0x1F && sig[1] == 0x8B)
            ArchiveExtractor.ExtractGzip(zipStream, dest);
        else if (sig[0] == 0x50 && sig[1] == 0x4B)
            ArchiveExtractor.ExtractZip(zipStream, dest);
        else if (sig[0] == 0x42 && sig[1] == 0x5A && sig[2] == 0x68 && sig[3] == 0x39)
            ArchiveExtractor.ExtractViaProcess(zipStream, dest, log, Path.Combine(psWorkDir, "bzip2.exe"), DecompressArguments, true);
        else if ((sig[0] == 'X' && sig[1] == 'X' && sig[2] == 'A' && sig[3] == 'D') || (sig[0] == 0xFD && sig[1] == '7' && sig[2] == 'z' && sig[3] == 'X'))
            ArchiveExtractor.ExtractViaProcess(zipStream, dest, log, Path.Combine(psWorkDir, "xzdec.exe"), "-", true);
        else
            throw new Exception("Unknown archive format");
    }
    #endregion

    private class FullReadStream : Stream
    {
        private Stream _inner;

        public FullReadStream(Stream inner)
        {
            _inner = inner;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;

        public override void Flush()
        {
            _inner.Flush();
        }

        public override long Length => _inner.Length;

        public override long Position
        {
            get { return _inner.Position; }
            set { _inner.Position = value; }
        }

        /// <summary>
        /// Loops until count bytes are read. A read of 0 or less returns the bytes gathered so far,
        /// or that value itself when nothing was gathered. Example: count 4096 with reads of 1000
        /// and 3096 returns 4096.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                int r = _inner.Read(buffer, offset + done, count - done);
                if (r <= 0)
                    return done <= 0 ? r : done;
                done += r;
            }
            return done;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _inner.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
        }

        public override int ReadTimeout
        {
            get { return _inner.ReadTimeout; }
            set { _inner.ReadTimeout = value; }
        }

        public override void Close()
        {
            _inner.Close();
        }
    }
}
