public interface ILogSink
{
}
