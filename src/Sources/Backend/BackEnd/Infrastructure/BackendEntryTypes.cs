// The types ViewEntry.cs and StackTrace.cs name for an entry's kind, a section's source, a report's entries and a
// session's provider. Their callers only store and compare them, so they have no members yet.

public enum LineEnding
{
	None,
}

public class SectionSource
{
}

public class Suggestion
{
}

public interface ISessionProvider
{
}
