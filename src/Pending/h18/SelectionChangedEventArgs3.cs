// Pending (H11 brings in src/Source/Editor/EventArgs.cs, which waits for AnalysisMode and FindOptions): the smallest
// copy of the event an annotation link raises to show its content. Delete this file when EventArgs.cs is in the build.
public class SelectionChangedEventArgs3 : System.EventArgs
{
    public IHighlightable Source { get; set; }
}
