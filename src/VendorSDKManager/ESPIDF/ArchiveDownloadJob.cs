using System;
using System.IO;
using System.Security.Cryptography;

// Downloads one archive (an ESP-IDF release zip or a tool's archive) to a temporary file, checks its size and
// SHA-256 where they are known, unpacks it into TargetDirectory (PathRenamerForZipFiles may rewrite the paths
// inside it) and deletes the temporary file. Two stages: downloading and unpacking.
public class ArchiveDownloadJob
{
    readonly IRuntimeEnvironment _Environment;
    readonly Stage3 _DownloadStage, _ExtractionStage;
    public readonly string Name;

    public ArchiveDownloadJob(IRuntimeEnvironment environment, string name)
    {
        _Environment = environment;
        Name = name;
        _DownloadStage = new Stage3("Downloading " + name + "...");
        _ExtractionStage = new Stage3("Extracting " + name + "...");
    }

    public string ArchiveURL { get; set; }
    public string ArchiveTemporaryOutputPath { get; set; }
    public string TargetDirectory { get; set; }
    public ExtractionWriter.PathRewriteHandler PathRenamerForZipFiles { get; set; }
    // One indeterminate bar while unpacking instead of the unpacked fraction.
    public bool SimplifiedProgressMapping { get; set; }
    public long ExpectedSize { get; set; }          // 0: unknown
    public string ExpectedSHA256 { get; set; }      // null: unknown

    public Stage3[] Chunks => new[] { _DownloadStage, _ExtractionStage };

    // Runs the job; false if a stage failed (its error is in the task's log).
    public bool Run(IRecord record)
    {
        // The && short-circuits, so unpacking never runs after a failed download and a bad archive
        // is never unpacked.
        return _DownloadStage.RunSafely(() => Download(record)) && _ExtractionStage.RunSafely(() => Extract(record));
    }

    void Download(IRecord record)
    {
        var file = ArchiveTemporaryOutputPath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        if (File.Exists(file))
        {
            // A leftover file is reused only when a SHA-256 is known and matches. Without a hash
            // it is always fetched again, because size alone cannot show the file is complete.
            if (!string.IsNullOrEmpty(ExpectedSHA256) && CheckArchive(file) == null)
            {
                record?.WriteDebugLine("Using the previously downloaded " + file, LogLevel.Info);
                return;
            }
            File.Delete(file);
        }

        string url = ArchiveURL;
        long length = ExpectedSize;
        // If tools.json gives no size, the length is asked of the server, which also reports a URL
        // through url. When that is null, the original URL is used.
        if (length <= 0)
            length = _Environment.Downloader.GetContentLength(ArchiveURL, out url);
        _Environment.Downloader.Download(url ?? ArchiveURL, file, length, _Environment.DownloadThreadLimit, record, f => { });

        var error = CheckArchive(file);
        if (error != null)
        {
            // A file that fails the check is removed, so the next run downloads it afresh instead
            // of reusing it.
            File.Delete(file);
            throw new InvalidDataException(error);
        }
    }

    // null if the file has the expected size and SHA-256, or what differs.
    string CheckArchive(string file)
    {
        long size = new FileInfo(file).Length;
        if (ExpectedSize > 0 && size != ExpectedSize)
            return string.Format("{0} has {1} bytes instead of {2}", ArchiveURL, size, ExpectedSize);
        if (!string.IsNullOrEmpty(ExpectedSHA256))
        {
            string hash;
            using (var fs = File.OpenRead(file))
                hash = Convert.ToHexString(SHA256.HashData(fs));
            // Convert.ToHexString gives upper case and tools.json may give lower case, hence the
            // case-insensitive comparison.
            if (!hash.Equals(ExpectedSHA256, StringComparison.OrdinalIgnoreCase))
                return string.Format("The SHA-256 of {0} is {1} instead of {2}", ArchiveURL, hash.ToLowerInvariant(), ExpectedSHA256);
        }
        return null;
    }

    void Extract(IRecord record)
    {
        Directory.CreateDirectory(TargetDirectory);
        var log = record == null ? null : new RecordLog(record);
        using (var fs = File.OpenRead(ArchiveTemporaryOutputPath))
            ArchiveExtractor.Extract(fs, new ExtractionWriter(TargetDirectory, PathRenamerForZipFiles, null, SimplifiedProgressMapping ? null : log), log, _Environment.ExtractorDirectory);
        // The archive is deleted only after a successful unpack. If Extract throws, it stays, and
        // the next Download may reuse it when its hash matches.
        File.Delete(ArchiveTemporaryOutputPath);
    }

    class RecordLog : IOperationContext, IProgressSink
    {
        readonly IRecord _Record;
        public RecordLog(IRecord record) { _Record = record; }
        public bool AbortRequested => _Record.IsCancellationRequested;
        /// <summary>
        /// A missing progress value is passed on as -1.
        /// </summary>
        public void ReportProgress(string text, double? progress = null) => _Record.ReportProgress(progress ?? -1, text);
        public void ReportDebugLine(string text, LogLevel level) => _Record.WriteDebugLine(text, level);
        public void AttachException(Exception ex, string context) => _Record.WriteDebugLine(context + ": " + ex.Message, LogLevel.Info);
        public void Dispose() { }
    }
}
