// Pending copy (H6) of the declaration in Interop.cs (contract file, H3).
public delegate void EventCallback<T1, T2>(T1 sender, T2 args) where T2 : System.EventArgs;
