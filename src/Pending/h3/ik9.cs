public class ik9
{
}
