namespace MeldeTia.Text
{
    public class ColoredTextBlockCollection
    {
    }
}
