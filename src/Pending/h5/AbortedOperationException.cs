// Pending (H1 owns AbortedOperationException): DispatchContext (ThreadEngine.cs) treats it as a cancellation.
public class AbortedOperationException : System.Exception
{
}
