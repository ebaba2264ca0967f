// Pending copy (H6) of the declaration in Interop.cs (contract file, H3).
public delegate void ErrorHandler(string message, System.Exception exception);
