/*
 * CSV separator choice: Auto, which is zero and the default, comma or semicolon.
 */
namespace MeldeTia.Text
{
    public enum CSVSeparatorType
    {
        Auto,
        Comma,
        Semicolon
    }
}
