/*
 * Indentation and tab arithmetic for the editor: it maps character offsets to visual columns,
 * grows or shrinks an indent string by one level, and builds edits that turn tabs into spaces or
 * leading spaces into tabs. Every width is computed by IndentUtils.GetPaddingToTabStop with
 * Indentation.IndentSize, so all these methods expand tabs the same way. The conversion methods
 * leave the text untouched and only append TextEdit2 entries to the list the caller passes in.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Text;

namespace ZalmeZa.Editor.Interfaces
{
    public struct EditingParameters
    {
        [FieldMarker]
        public SimpleIndentationSettings Indentation;
        public LineEndingMode DefaultLineEnding;

        public EditingParameters(int indentSize, bool insertTabs)
        {
            Indentation = new SimpleIndentationSettings(indentSize, insertTabs);
            DefaultLineEnding = LineEndingMode.PlatformDefault;
        }

        public int GetExpandedTabSize(int column)
        {
            return IndentUtils.GetPaddingToTabStop(column, Indentation.IndentSize);
        }

        /// <summary>
        /// Walks characters up to offset, clamped to the line length. Each ordinary character adds
        /// one column, and each tab adds the padding returned for the current column.
        /// </summary>
        public int CharOffsetToColumn(string line, int offset)
        {
            int column = 0;
            for (int i = 0; i < Math.Min(line.Length, offset); i++)
            {
                if (line[i] == '\t')
                    column += IndentUtils.GetPaddingToTabStop(column, Indentation.IndentSize);
                else
                    column++;
            }
            return column;
        }

        /// <summary>
        /// Unindent drops one trailing tab if there is one. Otherwise it snaps the column back one
        /// level; with size 4, column 6 becomes 4 and column 8 also becomes 4. Indent appends a
        /// tab, or the matching run of spaces when InsertTabs is off.
        /// </summary>
        public string DoUpdateIndent(string indent, bool unindent)
        {
            if (unindent)
            {
                if (indent.EndsWith("\t"))
                    return indent.Substring(0, indent.Length - 1);

                int column = CharOffsetToColumn(indent, indent.Length);
                if (column % Indentation.IndentSize != 0)
                    column -= column % Indentation.IndentSize;
                else
                    column -= Indentation.IndentSize;

                // At column 0 the target becomes -4, which is negative, so the indent is returned
                // unchanged.
                if (column >= 0)
                    indent = CropIndentToColumn(indent, column);
                return indent;
            }

            if (!Indentation.InsertTabs)
            {
                string padding = new string(' ', GetExpandedTabSizeAtOffset(indent, indent.Length));
                return indent + padding;
            }
            return indent + "\t";
        }

        /// <summary>
        /// Keeps whole characters while they fit within targetColumn. At the first character that
        /// would overshoot, such as a tab spanning the target, it cuts the string there and pads
        /// with spaces up to the target.
        /// </summary>
        private string CropIndentToColumn(string indent, int targetColumn)
        {
            int column = 0;
            for (int i = 0; i < indent.Length; i++)
            {
                int width;
                if (indent[i] == '\t')
                    width = IndentUtils.GetPaddingToTabStop(column, Indentation.IndentSize);
                else
                    width = 1;

                if (column + width > targetColumn)
                {
                    indent = indent.Substring(0, i);
                    if (column < targetColumn)
                        indent += new string(' ', targetColumn - column);
                    return indent;
                }
                column += width;
            }
            return indent;
        }

        public int GetExpandedTabSizeAtOffset(string line, int offset)
        {
            return GetExpandedTabSize(CharOffsetToColumn(line, offset));
        }

        /// <summary>
        /// Scans right to left and groups each run of consecutive tabs. A run is replaced by the
        /// padding of its first tab plus IndentSize for every further tab, and edits are appended
        /// rightmost first.
        /// </summary>
        public void ComputeTabsToSpacesConversion(int line, string text, List<TextEdit2> edits)
        {
            int? lastTab = null;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                if (text[i] == '\t')
                {
                    if (!lastTab.HasValue)
                        lastTab = i;
                }
                else if (lastTab.HasValue)
                {
                    int count = lastTab.Value - i;
                    int firstWidth = GetExpandedTabSizeAtOffset(text, i + 1);
                    edits.Add(new TextEdit2(TextRange2.FromLine(line, i + 1, lastTab.Value + 1), new string(' ', firstWidth + (count - 1) * Indentation.IndentSize), ComparisonKind.Less));
                    lastTab = null;
                }
            }

            // A tab run that reaches the start of the line has no non-tab character before it, so
            // it is closed only here, after the loop.
            if (lastTab.HasValue)
            {
                int count = lastTab.Value + 1;
                int firstWidth = GetExpandedTabSizeAtOffset(text, 0);
                edits.Add(new TextEdit2(TextRange2.FromLine(line, 0, count), new string(' ', firstWidth + (count - 1) * Indentation.IndentSize), ComparisonKind.Less));
            }
        }

        /// <summary>
        /// Only leading spaces are converted, and only in whole multiples of IndentSize: with size
        /// 4, ten leading spaces become two tabs followed by the remaining two spaces.
        /// </summary>
        public void ComputeSpacesToTabsConversion(int line, string text, List<TextEdit2> edits)
        {
            // A size of zero or less would break the division below, so no edit is emitted.
            if (Indentation.IndentSize <= 0)
                return;

            int spaces = 0;
            while (spaces < text.Length && text[spaces] == ' ')
                spaces++;

            if (spaces >= Indentation.IndentSize)
            {
                int tabs = spaces / Indentation.IndentSize;
                edits.Add(new TextEdit2(TextRange2.FromLine(line, 0, tabs * Indentation.IndentSize), new string('\t', tabs), ComparisonKind.Less));
            }
        }

        public static readonly EditingParameters Default = new EditingParameters(4, true);
    }
}
