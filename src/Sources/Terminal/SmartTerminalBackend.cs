/*
 * Chooses the prompt text from whether the current directory exists in the workspace: "$ " with a
 * trailing space when it does not, ">" when it does.
 */
using GardaTec.Terminal;
using ZalmeZa.Commands;
using ZalmeZa.Core;
using ZalmeZa.Documents;
using ZalmeZa.Terminal;
using ZalmeZa.Tools;

public static class PathPromptExtensions
{
    public static string PromptFor(this IWorkspace2 workspace, DocumentPath CurrentDirectory)
    {
        if (!workspace.Exists(CurrentDirectory))
            return "$ ";
        return ">";
    }
}
