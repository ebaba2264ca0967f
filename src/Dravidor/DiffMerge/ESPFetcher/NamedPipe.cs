/*
 * Wraps Win32 named pipes for blocking, synchronous use. PipeNative holds the kernel32 calls and
 * turns failures into Win32Exception or PipeUnavailableException. PipeHandle and its server and
 * client subclasses each own one raw handle and expose read, write and close. NamedPipeStream
 * adapts a PipeHandle to Stream, and ReadBuffer adds a 1024-byte read buffer over one. A server
 * handle is created by name and then blocks in WaitForConnection until a client opens it; clients
 * open an existing pipe, retrying while every server instance is busy.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// A non-seekable duplex Stream over a PipeHandle; Length, Position, Seek and SetLength all throw
/// NotSupportedException.
/// </summary>
public class NamedPipeStream : Stream
{
    private readonly PipeHandle _pipe;

    public NamedPipeStream(PipeHandle pipe)
    {
        _pipe = pipe;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// There is nothing to flush, since Write hands data straight to WriteFile.
    /// </summary>
    public override void Flush()
    {
    }

    /// <summary>
    /// PipeHandle.Read always fills from index 0, so a non-zero offset reads into a temporary array
    /// and copies only the bytes actually received.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (offset == 0)
            return _pipe.Read(buffer, count);
        var tmp = new byte[count];
        int read = _pipe.Read(tmp, count);
        Array.Copy(tmp, 0, buffer, offset, read);
        return read;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Loops because WriteFile may accept fewer bytes than requested; each round advances offset
    /// and shrinks count. A 0-byte write throws rather than looping forever. For a non-zero offset,
    /// the remaining bytes are copied to the front of a scratch array each round; it is sized by
    /// the first count, so it is large enough for every later round.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        byte[] copy = null;
        while (count > 0)
        {
            int written;
            if (offset == 0)
                written = _pipe.Write(buffer, count);
            else
            {
                if (copy == null)
                    copy = new byte[count];
                Array.Copy(buffer, offset, copy, 0, count);
                written = _pipe.Write(copy, count);
            }

            if (written == 0)
                throw new IOException("Failed to write to a named pipe");

            offset += written;
            count -= written;
        }
    }

    public override void Close()
    {
        _pipe.Close();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _pipe.Dispose();
    }
}

/// <summary>
/// Owns one raw pipe handle; Dispose does the same as Close.
/// </summary>
public class PipeHandle : IDisposable
{
    protected IntPtr Handle;

    public PipeHandle(IntPtr handle)
    {
        this.Handle = handle;
    }

    /// <summary>
    /// Read and Write return PipeNative's byte counts, and PipeNative throws on failure, so a
    /// failed call never shows up as a count.
    /// </summary>
    public int Write(byte[] val, int count)
    {
        return (int)PipeNative.WritePipe(this.Handle, val, count);
    }

    public int Read(byte[] val, int count)
    {
        return (int)PipeNative.ReadPipe(this.Handle, val, count);
    }

    public void Close()
    {
        PipeNative.ClosePipe(this.Handle);
    }

    public void Dispose()
    {
        Close();
    }
}

public class PipeServerHandle : PipeHandle
{
    public PipeServerHandle(IntPtr handle)
        : base(handle)
    {
    }

    public static PipeServerHandle Create(string pipename, PipeNative.PipeOpenMode mode, bool messageMode = true)
    {
        return new PipeServerHandle(PipeNative.CreatePipeServer(pipename, mode, messageMode));
    }

    /// <summary>
    /// Blocks until a client connects; a client that connected before this call also counts as
    /// connected.
    /// </summary>
    public void WaitForConnection()
    {
        PipeNative.WaitForPipeConnection(this.Handle);
    }
}

public class PipeClientHandle : PipeHandle
{
    public PipeClientHandle(IntPtr handle)
        : base(handle)
    {
    }

    /// <summary>
    /// pipename may be a bare name or a full pipe path. If no server instance becomes free within
    /// about timeoutinms, the call throws PipeUnavailableException.
    /// </summary>
    public static PipeClientHandle Open(string pipename, FileAccess access, int timeoutinms = 1000)
    {
        return new PipeClientHandle(PipeNative.OpenPipeClient(pipename, access, timeoutinms));
    }
}

public class PipeNative
{
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint PipeUnlimitedInstances = 255;
    private const uint WaitForever = 0xFFFFFFFF;
    private const int ErrorPipeBusy = 231;
    private const int ErrorPipeConnected = 535;
    private const int ErrorIoPending = 997;
    public const int ErrorBrokenPipe = 109;

    public static IntPtr CreatePipeServer(string pipename, PipeOpenMode mode, bool messageMode)
    {
        // Server names always go in the local pipe namespace. Instances are unlimited, the input
        // buffer is 1024 bytes and the default client wait is infinite.
        string lpName = "\\\\.\\pipe\\" + pipename;
        uint pipeMode = messageMode ? 6U : 0U;
        IntPtr handle = CreateNamedPipe(lpName, (uint)mode, pipeMode, PipeUnlimitedInstances, 0U, 1024U, WaitForever, IntPtr.Zero);
        if (IsInvalid(handle))
        {
            int lastWin32Error = Marshal.GetLastWin32Error();
            throw new Win32Exception(lastWin32Error, string.Format("CreateNamedPipe failed, win32 error code {0}, pipename '{1}' ", lastWin32Error, pipename));
        }
        return handle;
    }

    public static IntPtr OpenPipeClient(string pipename, FileAccess access, int timeoutinms)
    {
        string lpFileName = "\\\\.\\pipe\\" + pipename;
        // A name that already has the pipe prefix is used unchanged, so callers may pass either
        // form.
        if (pipename.StartsWith("\\\\.\\pipe"))
            lpFileName = pipename;
        uint desiredAccess = 0;
        if ((access & FileAccess.Read) > 0)
            desiredAccess |= GenericRead;
        if ((access & FileAccess.Write) > 0)
            desiredAccess |= GenericWrite;
        // Retries only while the error is ErrorPipeBusy, and each retry waits with WaitNamedPipe
        // for the time left. Example: with a timeout of 1000 and a busy error at 300 ms, it waits
        // up to 700 ms. Any other error, a failed wait or a used-up budget ends in
        // PipeUnavailableException.
        DateTime now = DateTime.Now;
        int elapsed;
        do
        {
            IntPtr handle = CreateFile(lpFileName, desiredAccess, 0U, IntPtr.Zero, 3U, 0U, IntPtr.Zero);
            if (!IsInvalid(handle))
                return handle;
            if (Marshal.GetLastWin32Error() != ErrorPipeBusy)
                break;
            elapsed = (int)(DateTime.Now - now).TotalMilliseconds;
        }
        while (elapsed < timeoutinms && WaitNamedPipe(lpFileName, timeoutinms - elapsed));
        throw new PipeUnavailableException();
    }

    public static void ClosePipe(IntPtr h)
    {
        CloseHandle(h);
    }

    public static void WaitForPipeConnection(IntPtr h)
    {
        // ErrorPipeConnected means a client opened the pipe between CreateNamedPipe and this call;
        // it and ErrorIoPending both return normally.
        if (!ConnectNamedPipe(h, IntPtr.Zero))
        {
            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error == ErrorPipeConnected || lastWin32Error == ErrorIoPending)
                return;
            throw new Win32Exception(lastWin32Error, string.Format("ConnectNamedPipe failed, win32 error code {0}", lastWin32Error));
        }
    }

    public static uint WritePipe(IntPtr h, byte[] val, int count)
    {
        uint lpNumberOfBytesWritten = 0;
        if (!WriteFile(h, val, (uint)count, ref lpNumberOfBytesWritten, IntPtr.Zero))
        {
            int lastWin32Error = Marshal.GetLastWin32Error();
            throw new Win32Exception(lastWin32Error, string.Format("WriteFile failed, win32 error code {0}", lastWin32Error));
        }
        return lpNumberOfBytesWritten;
    }

    public static uint ReadPipe(IntPtr h, byte[] val, int count)
    {
        uint lpNumberOfBytesRead = 0;
        if (!ReadFile(h, val, (uint)count, ref lpNumberOfBytesRead, IntPtr.Zero))
        {
            int lastWin32Error = Marshal.GetLastWin32Error();
            throw new Win32Exception(lastWin32Error, string.Format("ReadFile failed, win32 error code {0}", lastWin32Error));
        }
        return lpNumberOfBytesRead;
    }

    public enum PipeOpenMode : int
    {
        Inbound = 1,
        Outbound = 2,
        Duplex = 3,
    }
    
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateFile(string filename, uint access,
        uint sharemode, IntPtr securityattrs, uint creationdisposition,
        uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WaitNamedPipe(string name, int timeout);
    
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateNamedPipe(string lpName, uint dwOpenMode, uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut, IntPtr lpSecurityAttributes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ConnectNamedPipe(IntPtr hHandle, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(IntPtr h, byte[] val, uint count, ref uint read, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(IntPtr h, byte[] val, uint count, ref uint written, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeleteFile(string filename);
    
    /// <summary>
    /// -1 is the invalid handle value that CreateFile and CreateNamedPipe return on failure.
    /// </summary>
    private static bool IsInvalid(IntPtr handle)
    {
        return (int) handle == -1;
    }

    public class PipeUnavailableException : Exception
    {
        public PipeUnavailableException()
            : base("Pipe server not available")
        {
        }
    }
}

/// <summary>
/// Buffers pipe reads 1024 bytes at a time; bufpos and dataInBufLen mark the unread part of rdBuf.
/// </summary>
public class ReadBuffer : IDisposable
{
    private readonly PipeHandle _pipe;
    private int bufpos;
    private int dataInBufLen;
    private byte[] rdBuf = new byte[1024];

    public ReadBuffer(PipeHandle s)
    {
        _pipe = s;
    }

    /// <summary>
    /// Serves buffered bytes first, then refills from the pipe. With allAsOne false it returns
    /// after the first refill that yields data, so short reads happen. With allAsOne true it keeps
    /// reading until count bytes are copied. Example: count 3000, an empty buffer and allAsOne
    /// false give one 1024-byte pipe read, and 1024 is returned. A pipe read of 0 ends the call,
    /// returning 0 if nothing was copied.
    /// </summary>
    public int ReadAvailable(byte[] buf, int start, int count, bool allAsOne)
    {
        int remaining = count;

        bool readOnce = false;

        int copied = 0;
        while (true)
        {
            int l = Math.Min(dataInBufLen, remaining);
            if (l != 0)
            {
                Array.Copy(rdBuf, bufpos, buf, start, l);
                copied += l;
                start += l;
                remaining -= l;
                
                bufpos += l;
                dataInBufLen -= l;
            }
            
            if (remaining == 0)
                return copied;
            
            if (readOnce && !allAsOne)
                return copied;
            
            // Reached only after the buffer was fully drained while bytes are still wanted, so
            // restarting at index 0 discards nothing.
            bufpos = 0;

            int r = _pipe.Read(rdBuf, rdBuf.Length);
            dataInBufLen = Math.Max(r, 0);
            if (r <= 0)
                return copied == 0 ? r : copied;

            readOnce = true;
        }
    }

    public void Dispose()
    {
        _pipe?.Dispose();
    }
}
