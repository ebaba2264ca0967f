/*
 * Indented writer over an internal StringWriter whose accumulated text ToString returns.
 */
using System.IO;

public class IndentedStringWriter : IndentedWriter2
{
    public IndentedStringWriter() : base(new StringWriter())
    {
    }

    public override string ToString()
    {
        return Writer.ToString();
    }
}
