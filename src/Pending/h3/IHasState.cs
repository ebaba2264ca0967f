public interface IHasState
{
}
