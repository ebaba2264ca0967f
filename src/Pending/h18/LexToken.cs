// Pending (H11 brings in src/Source/Editor/LexToken.cs): the smallest copy of the token the editor control colours.
// Delete this file when LexToken.cs is in the build.
public struct LexToken
{
    public readonly IEditorHost2 Kind;
    public readonly int Start;
    public readonly int End;
}
