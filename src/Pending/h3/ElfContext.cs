public class ElfContext
{
}
