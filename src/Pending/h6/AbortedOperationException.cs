// Pending (H6): minimal version of the H1 type; ThreadEngine.cs treats it like an OperationCanceledException.
public class AbortedOperationException : System.Exception
{
    public AbortedOperationException(string message = "The operation was aborted")
        : base(message)
    {
    }
}
