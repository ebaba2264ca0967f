// Pending (H7): minimal version of H1's IStepper (ThrottledAction implements it); the lead merges it.
public interface IStepper
{
    int Index { get; set; }
    void Step(bool force = false);
}
