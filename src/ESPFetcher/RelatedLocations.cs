using System.Collections.Generic;

/// <summary>
/// Mutable lists of extra locations and notes; ParserPipeline passes one by reference to the open
/// matcher on every line.
/// </summary>
public class RelatedLocations
{
    public List<FileLocation2> Locations;
    public List<ContextNote> Notes;
}
