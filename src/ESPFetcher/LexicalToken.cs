/*
 * A token with text, kind, location and a character span. It is built bare or from regex match
 * groups, and Describe renders it as a debug line.
 */
using MeldeTia;

public struct LexicalToken
{
    public readonly string Text;
    public SortOrder2 Kind;
    public FileLocation2 Location;
    public int Start;
    public int Length;

    public string Describe()
    {
        return string.Format("[{0} {1} {2}..{3}] {4}", Kind, Location.ToFullLocation(), Start, Start + Length, Text);
    }

    /// <summary>
    /// Null text becomes an empty string, and the span starts with zero start and zero length.
    /// </summary>
    public LexicalToken(string text, SortOrder2 kind = SortOrder2.None, FileLocation2 location = default(FileLocation2))
    {
        Text = text ?? "";
        this.Kind = kind;
        Location = location;
        Length = Start = 0;
    }

    public LexicalToken(string text, SortOrder2 kind, FileLocation2 location, BasicRegexGroup group) : this(text, kind, location)
    {
        // Start and Length come straight from the group's Index and Length.
        Start = @group.Index;
        Length = @group.Length;
    }

    public LexicalToken(string text, SortOrder2 kind, FileLocation2 location, BasicRegexGroup[] groups, int index, int count)
        : this(text, kind, location, groups[index])
    {
        // The span starts at groups[index]. Each of the next count groups that matched extends
        // Length to that group's end, so the last non-empty group sets the end. Example: with
        // Start 3, a later group at 10 with length 4 gives Length 11.
        for(int i = 0; i < count; i++)
        {
            if (groups[index + 1 + i].Length > 0)
                Length = groups[index + 1 + i].Index + groups[index + 1 + i].Length-Start;
        }
    }
    

    public override string ToString()
    {
        return Text;
    }
}
