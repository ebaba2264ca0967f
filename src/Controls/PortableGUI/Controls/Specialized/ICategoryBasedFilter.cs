/*
 * Category filters with a name, icon, indent and a nullable enabled state.
 */
namespace Dravidor.GUI.WPF.Controls.Specialized
{
    public interface ICategoryBasedFilter
    {
        string Name { get; }
        bool? IsEnabled { get; set; }
        object Icon { get; }
        int Indent { get; }
        /// <summary>
        /// Callers that omit recursive get false.
        /// </summary>
        void SetEnabled(bool enabled, bool recursive = false);
    }

    /// <summary>
    /// Collection exposing the filters, a summary and global commands.
    /// </summary>
    public interface ICategoryBasedFilterCollection
    {
        ICategoryBasedFilter[] Filters { get; }
        string Summary { get; }
        ICategoryBasedFilterCommand[] GlobalCommands { get; }
    }
}
