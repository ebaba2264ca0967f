public class SourceLocation2
{
    public string FilePath;
    public string DisplayName;
}

public struct ProjectItem
{
	public string Key;
    public SourceLocation2 Info;

	/// <summary>
	/// A struct constructor must assign every field. Info starts out null.
	/// </summary>
	public ProjectItem(string key)
	{
		Info = null;
		Key = key;
	}
}
