/*
 * Keeps each object of type T as its own file in one directory, with the file named from the
 * object after characters such as slashes and dots are replaced by underscores. Loading reads
 * every file with the extension and records its path and UTC write time. Per-file failures go to
 * the error handler with the file name, and directory-level failures go with null. Saving reuses
 * the path an object was loaded from or first saved to.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class DirectoryStore<T> where T : SerializationHelper.SerializableObjectWithFileNameTracking
{
	private readonly string _ObjectFileExtension;
	public readonly string Directory;
	private readonly ErrorHandler _OnError;
	private readonly Func<T, string> _GetObjectName;


	public DirectoryStore(string path, string suffix, Func<T, string> getName, ErrorHandler onError = null)
	{
		Directory = path;

		_ObjectFileExtension = suffix;
		_OnError = onError;
		_GetObjectName = getName;
	}

	private SerializationHelper.TimestampedValue<T> ReadObject(string fileName)
	{
		var modificationDate = File.GetLastWriteTimeUtc(fileName);
		var obj = SerializationHelper.LoadFromFile<T>(fileName);
		obj.SavedFileName = fileName;
		return new SerializationHelper.TimestampedValue<T>(obj, modificationDate);
	}

	public List<SerializationHelper.TimestampedValue<T>> LoadAllItems()
	{
		List<SerializationHelper.TimestampedValue<T>> savedStudies = new List<SerializationHelper.TimestampedValue<T>>();
		try
		{
			System.IO.Directory.CreateDirectory(Directory);
			foreach (var file in System.IO.Directory.GetFiles(Directory, "*" + _ObjectFileExtension))
			{
				try
				{
					savedStudies.Add(ReadObject(file));
				}
				catch (Exception ex)
				{
					_OnError?.Invoke(file, ex);
				}
			}
		}
		catch (Exception ex)
		{
			_OnError?.Invoke(null, ex);
		}
		return savedStudies;
	}

	public T[] LoadSortedItems()
	{
		var resources = LoadAllItems();
		// The comparison is negated so the newest write time comes first.
		resources.Sort((a, b) => -a.Timestamp.CompareTo(b.Timestamp));
		T[] ret = new T[resources.Count];
		for (int i = 0; i < ret.Length; i++)
			ret[i] = resources[i].Value;
		return ret;
	}

	private string GenerateFileName(string originalName)
	{
		// Creates the directory as a side effect, which also happens on TryLoad.
		System.IO.Directory.CreateDirectory(Directory);
		var chars = originalName.ToCharArray();
		for (int i = 0; i < chars.Length; i++)
		{
			// Dots are replaced too, so "a.b" with suffix ".x" becomes "a_b.x".
			if ("/\\@:<>*?[].".IndexOf(chars[i]) != -1)
				chars[i] = '_';
		}
		return Path.Combine(Directory, new string(chars) + _ObjectFileExtension);
	}

	public bool TrySave(T obj, Action<Exception> onError)
	{
		try
		{

			if (obj.SavedFileName == null)
			{
				obj.SavedFileName = GenerateFileName(_GetObjectName(obj));
			}
			SerializationHelper.SaveToFile(obj, obj.SavedFileName);
			return true;
		}
		catch (Exception ex) when (onError != null)
		{
			onError(ex);
			return false;
		}
	}

	/// <summary>
	/// Returns null if no file exists for the name or reading it fails.
	/// </summary>
	public T TryLoad(string name)
	{
		try
		{
			var fileName = GenerateFileName(name);
			if (File.Exists(fileName))
				return ReadObject(fileName).Value;
		}
		catch
		{
		}

		return null;
	}
}
