/// <summary>
/// Plain holder for project settings plus title, description and author text.
/// </summary>
public class ProjectOptions
{
    public ProjectSettings Settings;
    public string Title;
    public string Description;
    public string Author;
}
