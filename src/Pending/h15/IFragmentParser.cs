// Pending (H15): IFragmentParser from Core/Core/Shared/SharedInterfaces.cs (out of the build). SmartTextBox finds one by
// resource key and asks it for a completion session.
public interface IFragmentParser
{
    ICompletionProvider Parse(CompletionContext context, string text, ref int position, char terminator);
}
