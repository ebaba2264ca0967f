public interface IEnumerator2<T>
{
}
