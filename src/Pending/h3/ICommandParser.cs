public interface ICommandParser
{
}
