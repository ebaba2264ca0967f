public interface IEnumSink<T>
{
}
