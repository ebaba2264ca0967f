using System;
using System.Collections.Generic;
using System.Text;

public struct TextLine {
    #region Class fields

    public readonly string Text;
    public bool HasCrLf;

    #endregion
    #region Public properties

    public string LineTerminator {
        get {
            if(!HasCrLf)
                return "\n";
            else
                return "\r\n";
        }
    }
    public string TextWithTerminator {
        get {
            var text = Text;
            if(text != null)
                text += LineTerminator;
            return text;
        }
    }
    /// <summary>
    /// Null yields a single empty line. Each line before the last takes its terminator kind from a
    /// \r just before its \n.
    /// </summary>
    public static IEnumerable<TextLine> SplitLines(string contents) {
        if(contents == null) {
            yield return new TextLine("");
            yield break;
        }
        int start = 0;
        for(;;) {
            int end = contents.IndexOf('\n', start);
            if(end == -1)
                break;
            yield return new TextLine(contents.Substring(start, end - start));
            start = end + 1;
        }
        // The last line has no terminator of its own, so it copies the previous one. "a\r\nb"
        // gives "a" and "b" both with CRLF, and "a\nb" gives both with LF.
        if(start >= 2 && contents[start - 2] == '\r')
            yield return new TextLine(contents.Substring(start) + "\r");
        else
            yield return new TextLine(contents.Substring(start));
    }

    /// <summary>
    /// The last line is appended without a terminator, matching SplitLines. An empty list gives an
    /// empty string.
    /// </summary>
    public static string JoinLines(IList<TextLine> lines) {
        int count = lines.Count;
        StringBuilder b = new StringBuilder();
        for(int i = 0; i < count; i++)
            if(i == count - 1)
                b.Append(lines[i].Text);
            else
                b.Append(lines[i].TextWithTerminator);
        return b.ToString();
    }

    #endregion
    #region Constructors

    private TextLine(string s) {
        // TrimEnd strips every trailing \r, so "x\r\r" becomes "x" with CRLF. Null stays null with
        // LF.
        HasCrLf = s?.EndsWith("\r") ?? false;
        if(HasCrLf)
            Text = s.TrimEnd('\r');
        else
            Text = s;
    }
    private TextLine(string s, bool hasCrLf) {
        Text = s; HasCrLf = hasCrLf;
    }

    #endregion
    public int Length => Text?.Length ?? 0;
    public bool HasText => Text != null;

    public static TextLine Create(string text, bool hasCrLf) => new TextLine(text, hasCrLf);
    public TextLine WithText(string newContent) => new TextLine(newContent, HasCrLf);
    public TextLine WithCrLf(bool newTrailing) => new TextLine(Text, newTrailing);
    public override string ToString() => Text?.Replace("\t", "<TAB>") + (HasCrLf ? "<CRLF>" : "<LF>");
}
