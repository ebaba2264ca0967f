namespace MeldeTia.Text
{
    // Minimal copy of an editor type (helper H11 has the editor core): indent width and tabs-or-spaces,
    // as EditingParameters, EditorDocument and the snippet merger use them.
    public struct SimpleIndentationSettings
    {
        public int IndentSize;
        public bool InsertTabs;

        public SimpleIndentationSettings(int indentSize, bool insertTabs)
        {
            IndentSize = indentSize;
            InsertTabs = insertTabs;
        }
    }
}
