/// <summary>
/// A settings host persisted in a file.
/// </summary>
public interface ISettingsFile
{
	void LoadFromFile();
	void SaveIfDirty();
}
