public class SourceInfo
{
    public class Endpoint
    {
    }

    public class Entry
    {
    }
}
