public class BatchCommand
{
}
