/*
 * Copies bytes from one stream to another through a reusable buffer, raising Progress after each
 * chunk with the running total and the target size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public class StreamCopier
{
	public const int BufferSize = 0x40000;
	private readonly byte[] _Buffer;
	public StreamCopier(byte[] buffer = null) { _Buffer = buffer ?? new byte[BufferSize]; }
	public long CopyTo(Stream src, Stream dst, long nSize = -1)
	{
		// A negative size means src.Length, which a non-seekable source cannot supply.
		if (nSize < 0) nSize = src.Length;
		long copied = 0;
		while (copied < nSize)
		{
			// Each read is bounded by both the buffer size and the bytes still wanted, so the cast
			// to int cannot overflow.
			long avail = Math.Min(_Buffer.Length, nSize - copied);
			int size = src.Read(_Buffer, 0, (int)avail);
			// When the source ends early, the count copied so far is returned.
			if (size <= 0)
				return copied;

			dst.Write(_Buffer, 0, size);
			copied += size;
			Progress?.Invoke(copied, nSize);
		}
		return copied;
	}

	public delegate void ProgressHandler(long nCopiedBytes, long nTotalBytes);
	public event ProgressHandler Progress;

	public static long CopyTo(Stream src, Stream dst, ProgressHandler callback = null, long nSize = -1)
	{
		var bridge = new StreamCopier();
		if (callback != null)
			bridge.Progress += callback;
		return bridge.CopyTo(src, dst, nSize);
	}
}
