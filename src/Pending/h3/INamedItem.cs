public interface INamedItem
{
}
