// Pending (H7): minimal version of H1's AbortedOperationException (ThreadEngine.cs tests for it); the lead merges it.
public class AbortedOperationException : System.Exception
{
    public AbortedOperationException(string message = "The operation was aborted") : base(message)
    {
    }
}
