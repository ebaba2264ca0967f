/// <summary>
/// Carries either a result or a message: the message constructor leaves Value at default(T), and
/// the value constructor leaves Message null.
/// </summary>
public struct ValueOrMessage<T>
{
    public string Message;
    public T Value;

    public ValueOrMessage(string message)
    {
        Message = message;
        Value = default(T);
    }

    public ValueOrMessage(T value)
    {
        Message = null;
        Value = value;
    }
}
