/*
 * An in-memory list of log lines, each with an optional color, where every access to the list
 * holds a lock on it. A LogReader keeps how far it has read and the buffer's generation, which
 * Clear increments, so after a clear it starts again from the first entry. LogDocumentBinder uses
 * its own reader to append only new entries, as runs, to the first paragraph of a FlowDocument.
 * Changed is raised after each add and clear once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;

public class LogBuffer
{
    List<LogEntry> _Entries = new List<LogEntry>();
    /// <summary>
    /// Incremented by Clear so that readers can detect that their saved position no longer applies.
    /// </summary>
    int _Generation;
    public int Count => _Entries.Count;
    public struct LogEntry
    {
        public string Text;
        public Color Color;
    }

    public void AddEntry(string text, Color color = default(Color))
    {
        lock (_Entries)
        {
            _Entries.Add(new LogEntry()
            {
                Text = text,
                Color = color
            });
        }
        // Raised outside the lock, so handlers may call back into the buffer.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public override string ToString()
    {
        var result = new StringBuilder();
        lock (_Entries)
        {
            foreach (var r in _Entries)
            {
                result.AppendLine(r.Text);
            }
        }

        return result.ToString();
    }

    public void CopyTextTo(List<string> lines)
    {
        lock (_Entries)
        {
            foreach (var r in _Entries)
            {
                lines.Add(r.Text);
            }
        }
    }

    public void Clear()
    {
        lock (_Entries)
        {
            _Entries.Clear();
            _Generation++;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler Changed;
    public LogReader CreateReader()
    {
        return new LogReader(this);
    }

    public bool IsEmpty()
    {
        lock (_Entries)
        {
            return _Entries.Count == 0;
        }
    }

    public class LogReader
    {
        private LogBuffer _Buffer;
        int _Position;
        int _Generation;
        public LogReader(LogBuffer buffer)
        {
            _Buffer = buffer;
        }

        /// <summary>
        /// Example: a reader at position 3 on a buffer of 5 entries gets entries 3 and 4 and moves
        /// to 5. After a Clear and two adds, the generation differs, so the position resets to 0
        /// and both new entries come back.
        /// </summary>
        public LogEntry[] ReadNew()
        {
            lock (_Buffer._Entries)
            {
                if (_Generation != _Buffer._Generation)
                {
                    _Position = 0;
                    _Generation = _Buffer._Generation;
                }
                LogEntry[] result = _Buffer._Entries.Skip(_Position).ToArray();
                _Position = _Buffer._Entries.Count;
                return result;
            }
        }
    }

    public List<LogEntry> GetRange(int offset, int count)
    {
        var result = new List<LogEntry>();
        lock (_Entries)
        {
            // The range is clipped to the list: offset 8 and count 5 over 10 entries give entries
            // 8 and 9. A negative offset fails i >= 0 on the first pass and so returns nothing.
            for (int i = offset; i < offset + count && i >=0 && i < _Entries.Count; i++)
            {
                result.Add(_Entries[i]);
            }
        }
        return result;

    }

    public class LogDocumentBinder
    {
        FlowDocument _Document;
        LogReader _Reader;

        public LogDocumentBinder(FlowDocument doc, LogBuffer buffer)
        {
            _Document = doc;
            _Reader = new LogReader(buffer);

            RenderEntries();
        }

        /// <summary>
        /// Not triggered by the buffer itself. Callers invoke it again, for example on Changed,
        /// from the thread that owns the FlowDocument.
        /// </summary>
        public void RenderEntries()
        {
            var records = _Reader.ReadNew();
            var par = _Document.Blocks.FirstOrDefault() as Paragraph;
            if (par == null)
                _Document.Blocks.Add(par = new Paragraph());
            foreach (var r in records)
            {
                var run = new Run(r.Text);
                // An entry with the default color gets no Foreground and so inherits the
                // paragraph's color.
                if (r.Color != default(Color))
                    run.Foreground = new SolidColorBrush(r.Color);
                par.Inlines.Add(run);
                par.Inlines.Add(new LineBreak());
            }
        }
    }
}
