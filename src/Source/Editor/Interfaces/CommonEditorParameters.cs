/*
 * Editor-level settings group whose Editing field starts from EditingParameters.Default: indent
 * size 4 with tabs inserted.
 */
namespace ZalmeZa.Editor.Interfaces
{
    [Command("Editor")]
    public class CommonEditorParameters
    {
        [FieldMarker]
        public EditingParameters Editing = EditingParameters.Default;
    }
}
