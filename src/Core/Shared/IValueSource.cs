/// <summary>The object a value change came from (<see cref="ValueEventArgs{T}.Source"/>), e.g. a view or a model.</summary>
public interface IValueSource
{
}
