// Pending (H6): minimal version of the H1 type, with the members its implementer ThrottledAction (ThreadEngine.cs) has.
public interface IStepper
{
    int Index { get; set; }
    void Step(bool force = false);
}
