/*
 * Writes lines to a wrapped TextWriter, prefixing each with one tab per indent level; BeginIndent
 * pairs Indent with a disposable built around Unindent.
 */
using System;
using System.IO;

public class IndentedWriter2 : IDisposable
{
    protected readonly TextWriter Writer;
    int _Indent;
    string _Prefix = "";

    public IndentedWriter2(TextWriter output)
    {
        Writer = output;
    }

    public void Indent()
    {
        _Indent++;
        _Prefix = new string('\t', _Indent);
    }

    public void Unindent()
    {
        if (_Indent > 0)
            _Indent--;
        _Prefix = new string('\t', _Indent);
    }

    public IDisposable BeginIndent()
    {
        Indent();
        return new ActionDisposable(Unindent);
    }

    public void Dispose()
    {
        // Disposing this object also disposes the TextWriter given to the constructor.
        Writer.Dispose();
    }

    public void WriteLine(string s)
    {
        Writer.WriteLine(_Prefix + s);
    }
}
