using System;
using System.IO;
using ZalmeZa.Documents;

/// <summary>
///     Keeps the volumes of a <see cref="SymbolCache"/> as files "&lt;base&gt;.000", "&lt;base&gt;.001"... (the chain
///     <see cref="SymbolCache.OpenSymbolFile"/> reads back). A volume being written goes to "&lt;volume&gt;.new" until committed.
/// </summary>
public class SymbolVolumeFiles : IBufferWriter
{
    private readonly string m_BasePath;

    public SymbolVolumeFiles(string basePath)
    {
        m_BasePath = basePath;
    }

    public string GetVolumePath(int volume)
    {
        return string.Format("{0}.{1:d3}", m_BasePath, volume);
    }

    public Stream OpenStream(int volume, Confirm create)
    {
        var path = GetVolumePath(volume);
        if (create == Confirm.Yes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return new FileStream(path + ".new", FileMode.Create, FileAccess.ReadWrite);
        }
        if (!File.Exists(path))
            return null;
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
    }

    public void Reserve(int volume)
    {
        File.Delete(GetVolumePath(volume));
    }

    public void Commit(int volume)
    {
        var path = GetVolumePath(volume);
        File.Move(path + ".new", path, true);
    }
}

/// <summary>
///     The last-modified times of local files (DateTime.MinValue for missing files and other targets' paths).
/// </summary>
public class FileTimestamps : IFileTimestamps
{
    public DateTime GetModified(DocumentPath path)
    {
        if (path.TargetID != null || path.FullPath == null || !File.Exists(path.FullPath))
            return DateTime.MinValue;
        return File.GetLastWriteTime(path.FullPath);
    }
}
