/*
 * Display formats for a number editor; Decimal is zero and the default.
 */
namespace Dravidor.GUI.WPF.FilesAndLists
{
    public enum SimpleNumberEditorFormat
    {
        Decimal,
        HexWithPrefix,
        Suffixed
    }
}
