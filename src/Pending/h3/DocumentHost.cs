public interface DocumentHost
{
}
