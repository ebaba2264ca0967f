/// <summary>
/// Delegate that takes no arguments and returns a value of type T.
/// </summary>
public delegate T Producer<T>();
