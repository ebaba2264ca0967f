/*
 * Holds one settings object of type T backed by a file. The constructor loads it when the file
 * exists and falls back to a new T when the file is missing, fails to load or loads as null, so
 * Value is never null. Save creates the directory and then writes the object back.
 */
using System.IO;

public class FileSettings<T> where T : class, new()
{
	public readonly string FilePath;
	private readonly T _Value;

	public string DirectoryPath
	{
		get
		{
			return Path.GetDirectoryName(FilePath);
		}
	}

	public T Value
	{
		get
		{
			return _Value;
		}
	}

	public FileSettings(string filePath)
	{
		FilePath = filePath;
		try
		{
			if (File.Exists(filePath))
				_Value = SerializationHelper.LoadFromFile<T>(filePath);
		}
		catch
		{
		}

		if (Value == null)
			_Value = new T();
	}

	public void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
		SerializationHelper.SaveToFile(Value, FilePath);
	}
}
