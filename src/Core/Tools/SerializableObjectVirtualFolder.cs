/*
 * Mirrors a folder of serialized files as resolvers indexed two ways: by relative file path and by
 * a key computed from each loaded object. LoadEntries rescans the folder, loading new files,
 * keeping known ones and dropping entries whose files have vanished; Get and GetByName rescan
 * before looking up. Each FileEntry caches its object and reloads it when the file's write time
 * changes. Add picks an unused file name, registers the entry in both maps and writes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

public class KeyedFileStore<TFwkObject, TInternalObject> where TInternalObject : class, new()
{
	private readonly string _Folder, _FileExtension;
	private readonly Func<TInternalObject, TFwkObject> _KeyGenerator;
	private readonly ErrorHandler _OnError;
	private readonly bool _TraverseSubfolders;
	private Dictionary<string, FileEntry> _FileToEntryMap = new Dictionary<string, FileEntry>(PathUtility.Comparer);
	private Dictionary<TFwkObject, IResolver<TInternalObject>> _ObjectMap = new Dictionary<TFwkObject, IResolver<TInternalObject>>();

	public KeyedFileStore(string folder, string extension, Func<TInternalObject, TFwkObject> keyGenerator, ErrorHandler onError = null, bool traverseSubfolders = false)
	{
		_Folder = folder;
		_FileExtension = extension;
		_KeyGenerator = keyGenerator;
		_OnError = onError;
		_TraverseSubfolders = traverseSubfolders;
	}

	public Func<TFwkObject, string> NameFormatter { get; set; }

	public IEnumerable<IResolver<TInternalObject>> LoadEntries()
	{
		try
		{
			if (Directory.Exists(_Folder))
			{
				// Copy of the known files. Each one found on disk is removed from it, so whatever
				// remains afterwards no longer exists on disk.
				Dictionary<string, FileEntry> fileToEntryMap = new Dictionary<string, FileEntry>(_FileToEntryMap, _FileToEntryMap.Comparer);

				string folderPath = Path.GetFullPath(_Folder);

				foreach (var file in Directory.GetFiles(folderPath, "*" + _FileExtension, _TraverseSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
				{
					try
					{
						string relativeFilePath = PathUtility.GetRelativePath(folderPath, file, PathUtility.RelativePathOptions.ReturnTargetIfUnrelated, Permissions.ReadWrite).Replace('\\', '/');

						if (!_FileToEntryMap.ContainsKey(relativeFilePath))
						{
							// The constructor loads the file and throws on failure, so an
							// unreadable file is reported and skipped. A later file with the same
							// key replaces the earlier one in _ObjectMap.
							var entry = new FileEntry(this, relativeFilePath);
							var val = _KeyGenerator(entry.Current);
							_ObjectMap[val] = entry;
							_FileToEntryMap[relativeFilePath] = entry;
						}
						else
							fileToEntryMap.Remove(relativeFilePath);
					}
					catch (Exception ex)
					{
						_OnError?.Invoke(file, ex);
					}
				}
				//Files that do not exist in storage anymore.
				foreach (var kv in fileToEntryMap)
				{
					_FileToEntryMap.Remove(kv.Key);
					IResolver<TInternalObject> mappedVal;
					// Removed only if the key still points at this entry, so a newer entry sharing
					// the key survives.
					if (_ObjectMap.TryGetValue(kv.Value.ObjectKey, out mappedVal) && (mappedVal == kv.Value))
						_ObjectMap.Remove(kv.Value.ObjectKey);
				}
			}
		}
		catch (Exception ex)
		{
			_OnError?.Invoke(null, ex);
		}
		// If the folder does not exist, both maps are left as they were.
		return _ObjectMap.Values;
	}

	public IResolver<TInternalObject> Add(TInternalObject val)
	{
		var key = _KeyGenerator(val);
		var name = NameFormatter?.Invoke(key) ?? key.ToString();
		if (_ObjectMap.ContainsKey(key))
			throw new Exception($"{key} is already defined");

		var safeName = FilePathHelper.SanitizeFileName(name, FilePathHelper.SanitizeOptions.Standard) + _FileExtension;
		var fileName = Path.Combine(_Folder, safeName);

		int suffixIndex = 1;

		// Tries "name", then "name2", "name3" and so on, so a taken Foo.json gives Foo2.json.
		// Names already in the map count as taken even when no file exists.
		while (File.Exists(fileName) || _FileToEntryMap.ContainsKey(safeName))
		{
			safeName = FilePathHelper.SanitizeFileName(name, FilePathHelper.SanitizeOptions.Standard) + ++suffixIndex + _FileExtension;
			fileName = Path.Combine(_Folder, safeName);
		}

		// The entry starts with no recorded write time; Save writes the file and records it.
		IResolver<TInternalObject> ret = _ObjectMap[key] = _FileToEntryMap[safeName] = new FileEntry(this, safeName, key, val, default(DateTime));
		ret.Save(val);
		return ret;
	}

	public IResolver<TInternalObject> Get(TFwkObject key)
	{
		LoadEntries();
		return _ObjectMap.GetOrDefault(key);
	}

	public IResolver<TInternalObject> GetByName(string key)
	{
		LoadEntries();
		// Accepts the name with or without the extension.
		return _FileToEntryMap.GetOrDefault(key) ?? _FileToEntryMap.GetOrDefault(key + _FileExtension);
	}

	public void Remove(TFwkObject key)
	{
		IResolver<TInternalObject> obj;
		if (_ObjectMap.TryGetValue(key, out obj))
		{
			_ObjectMap.Remove(key);
			// _FileToEntryMap keeps the entry until the next LoadEntries finds the file gone.
			File.Delete(obj.Key);
		}
	}

	public class FileEntry : IResolver<TInternalObject>
	{
		KeyedFileStore<TFwkObject, TInternalObject> _Owner;
		private string _RelativeFileName;
		private TInternalObject _CachedValue;
		private DateTime _LoadedModificationDate;

		public readonly TFwkObject ObjectKey;

		public FileEntry(KeyedFileStore<TFwkObject, TInternalObject> owner, string relativeFileName, TFwkObject key, TInternalObject val, DateTime fileModificationDate)
		{
			_Owner = owner;
			_CachedValue = val;
			ObjectKey = key;
			_RelativeFileName = relativeFileName;
			_LoadedModificationDate = fileModificationDate;
		}

		/// <summary>
		/// Loads the file immediately, letting failures propagate, and derives ObjectKey from the
		/// loaded object.
		/// </summary>
		public FileEntry(KeyedFileStore<TFwkObject, TInternalObject> owner, string relativeFileName)
			: this(owner, relativeFileName, default(TFwkObject), default(TInternalObject), default(DateTime))
		{
			var val = Resolve(ScanState.Some);
			ObjectKey = owner._KeyGenerator(val);
		}

		public TInternalObject Current => Resolve(ScanState.None);

		public string Key => Path.Combine(_Owner._Folder, _RelativeFileName);

		/// <summary>
		/// Drops the extension, so "sub/a.json" becomes "sub/a".
		/// </summary>
		public string Name => Path.ChangeExtension(_RelativeFileName, "").TrimEnd('.');

		public void Save(TInternalObject val)
		{
			// Only the store folder is created, not any subfolders in the relative path.
			Directory.CreateDirectory(_Owner._Folder);
			SerializationHelper.SaveToFile(val, Key);
			_CachedValue = val;
			_LoadedModificationDate = File.GetLastWriteTime(Key);
		}

		/// <summary>
		/// Returns the cached object while the file's write time matches the one recorded at the
		/// last load or save. If reading fails, ScanState.None falls back to the cached object when
		/// there is one, and other modes rethrow.
		/// </summary>
		public TInternalObject Resolve(ScanState mode)
		{
			DateTime currentDateTime = default(DateTime);
			try
			{
				currentDateTime = File.GetLastWriteTime(Key);
				if (_LoadedModificationDate == currentDateTime && _CachedValue != null)
					return _CachedValue;

				_CachedValue = SerializationHelper.LoadFromFile<TInternalObject>(Key);
				_LoadedModificationDate = currentDateTime;
				return _CachedValue;
			}
			catch (Exception)
			{
				if ((mode == ScanState.None) && _CachedValue != null)
					return _CachedValue;
				throw;
			}
		}

		/// <summary>
		/// Deletes the file and unregisters the entry, but leaves _ObjectMap alone if its key now
		/// maps to a different entry.
		/// </summary>
		public void Clear()
		{
			File.Delete(Key);
			_Owner._FileToEntryMap.Remove(_RelativeFileName);
			IResolver<TInternalObject> existing;
			if (_Owner._ObjectMap.TryGetValue(ObjectKey, out existing) && existing == this)
				_Owner._ObjectMap.Remove(ObjectKey);
		}
	}
}
