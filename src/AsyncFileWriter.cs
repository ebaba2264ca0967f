/*
 * Keeps an in-memory copy of an object stored in a file, reloads it when the file's last-write
 * time changes, and writes it back on request. Derived classes supply the stream format through
 * Read and Write, and ObjectFileCache plugs in SerializationHelper for that. Reads through Current
 * and writes through Save and Update share SyncRoot. Each write records the file's new timestamp,
 * so the next read does not reload output it just wrote. The Capabilities flags decide which
 * failures are swallowed: Write for reads and Append for Save and Update, while Read turns on a
 * backup copy before Save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

public abstract class FileBackedStore<T> where T : new()
{
	const int MaxReadAttempts = 5;
	readonly Capabilities Flags;
	public readonly string FilePath;
	/// <summary>
	/// Last-write time of the file when _inMemoryCopy was loaded or saved. MinValue means no copy
	/// is recorded, so any existing file differs from it and is read.
	/// </summary>
	DateTime TimestampOfLastCachedCopy;
	int PhysicalReadCount;

	protected abstract T Read(Stream stream);
	protected abstract void Write(Stream stream, T value);

	protected readonly object SyncRoot = new object();
	/// <summary>
	/// Time of the last return from GetValueNoLocking. The file's timestamp is checked at most once
	/// per second after this.
	/// </summary>
	private DateTime LastAcquisitionTimeForCurrentThread;
	private T _inMemoryCopy;
	
	protected FileBackedStore(string fileName, Capabilities flags = Capabilities.None)
	{
		Flags = flags;
		FilePath = fileName;
	}

	public DateTime GetFileTimestamp()
	{
		if (!File.Exists(FilePath))
			return DateTime.MinValue;
		return File.GetLastWriteTime(FilePath);
	}

	public T Current
	{
		get
		{
			// With the Seek flag, once a copy exists it is returned without taking the lock or
			// checking the file again.
			if ((Flags & Capabilities.Seek) != 0 && _inMemoryCopy != null)
				return _inMemoryCopy;
			lock (SyncRoot)
			{
				return GetValueNoLocking();
			}
		}
	}

	private T GetValueNoLocking()
	{
		try
		{
			// This is a throttle: for example, a call 0.4 s after the previous one returns the
			// cached copy without touching the disk.
			if ((DateTime.Now - LastAcquisitionTimeForCurrentThread).TotalSeconds >= 1)
			{
				DateTime ts = GetFileTimestamp();
				if (ts != TimestampOfLastCachedCopy)
				{
					Interlocked.Increment(ref PhysicalReadCount);
					// The timestamp is cleared before reading, so if Read throws, the next check
					// sees a mismatch and retries the load.
					TimestampOfLastCachedCopy = DateTime.MinValue;
					// A missing file (MinValue) keeps the previous in-memory copy.
					if (ts != DateTime.MinValue)
					{
						using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							// An empty file also keeps the previous copy, which is replaced with
							// new T() below only if none exists.
							if (fs.Length > 0)
								_inMemoryCopy = Read(fs);
						}
						TimestampOfLastCachedCopy = File.GetLastWriteTime(FilePath);
					}
				}
			}
			if (_inMemoryCopy == null)
				_inMemoryCopy = new T();
			LastAcquisitionTimeForCurrentThread = DateTime.Now;
			return _inMemoryCopy;
		}
		catch (Exception) when ((Flags & Capabilities.Write) != 0)
		{
			// Reached only with the Write flag. Read failures then return the last good copy, or a
			// fresh default, instead of throwing.
			LastAcquisitionTimeForCurrentThread = DateTime.Now;
			return _inMemoryCopy != null ? _inMemoryCopy : new T();
		}
	}

	public int LoadCount
	{
		get
		{
			// Refreshes the cache first so the count includes any reload the file currently needs.
			GetValueNoLocking();
			return PhysicalReadCount;
		}
	}

	public void Save()
	{
		try
		{
			lock (SyncRoot)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				// With the Read flag the existing file is first copied next to itself with the
				// .old extension, and failures of that backup are ignored.
				if ((Flags & Capabilities.Read) != 0)
				{
					try
					{
						if (File.Exists(FilePath))
							File.Copy(FilePath, Path.ChangeExtension(FilePath, ".old"), true);
					}
					catch
					{

					}
				}
				// Retries IOExceptions, sleeping 100 ms each time, and after MaxReadAttempts
				// retries the exception propagates. A null in-memory copy writes nothing.
				int attempts = 0;
				while (true)
				{
					try
					{
						if (_inMemoryCopy != null)
							SerializationHelper.SaveToFile(_inMemoryCopy, FilePath);
						break;
					}
					catch (IOException) when (attempts < MaxReadAttempts)
					{
						System.Threading.Thread.Sleep(100);
					}
					attempts++;
				}
				// Recording the new timestamp keeps the next read from reloading what was just
				// written.
				TimestampOfLastCachedCopy = File.GetLastWriteTime(FilePath);
			}
		} catch when ((Flags & Capabilities.Append) != 0)
		{
		}
	}

	/// <summary>
	/// Does a read-modify-write under one exclusive file handle: the file is read (an empty file
	/// gives new T()), passed to fixup, and the result is rewritten in place and cached. With the
	/// Append flag, unreadable content is replaced by new T() and failures are swallowed.
	/// </summary>
	public void Update(Func<T, T> fixup)
	{
		try
		{
			lock (SyncRoot)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
				int attempts = 0;
				while (true)
				{
					try
					{
						// FileShare.None keeps other openers out between the read and the rewrite,
						// and OpenOrCreate makes a missing file start empty.
						using (var fs = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
						{
							T t;
							if (fs.Length == 0)
								t = new T();
							else
							{
								try
								{
									t = Read(fs);
								}
								catch when ((Flags & Capabilities.Append) != 0)
								{
									t = new T();
								}
							}
							var newValue = fixup(t);
							fs.Position = 0;
							SerializationHelper.WriteTypedToStream(newValue, fs);
							// Truncates leftover bytes: if the old content was 100 bytes and the
							// new content 60, bytes 60 to 99 are cut off.
							fs.SetLength(fs.Position);
							_inMemoryCopy = newValue;
							break;
						}
					}
					catch (IOException) when (attempts < MaxReadAttempts)
					{
						System.Threading.Thread.Sleep(100);
					}
					attempts++;
				}
				TimestampOfLastCachedCopy = File.GetLastWriteTime(FilePath);
			}
		}
		catch when ((Flags & Capabilities.Append) != 0)
		{
		}
	}
}

[PersistedStore]
public class ObjectFileCache<T> : FileBackedStore<T>, IValueSource<T> where T : new()
{
	public ObjectFileCache(string fileName, Capabilities flags = Capabilities.None) : base(fileName, flags) {
	}

	T IValueSource<T>.Value { get { return Current; } }

	protected override T Read(Stream stream)
	{
		return SerializationHelper.LoadFromStream<T>(stream);
	}

	protected override void Write(Stream stream, T value)
	{
		SerializationHelper.WriteTypedToStream(value, stream);
	}
}

[AttributeUsage(AttributeTargets.Class)]
public class PersistedStoreAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public class MethodTagAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Interface)]
public class InterfaceTagAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class NotPersistedAttribute : Attribute { }
