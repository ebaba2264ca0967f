// Pending (H7): copy of Outcome<T> (SettingsDocument.cs, out of the build), for ThreadEngine.cs; the lead merges it.
public struct Outcome<T>
{
	public readonly T Value;
	public readonly System.Exception Error;
	public readonly bool CancelOnError;
	public bool IsSuccess { get => Error == null; }
	public void ThrowIfFailed() { if (Error != null) { if (this.CancelOnError) throw new System.OperationCanceledException(); else throw new System.Reflection.TargetInvocationException(this.Error); } }

	public Outcome(T value, System.Exception error, bool cancelOnError = false) { this.Value = value; this.Error = error; this.CancelOnError = cancelOnError; }
}
