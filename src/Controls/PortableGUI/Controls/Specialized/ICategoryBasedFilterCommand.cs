namespace Dravidor.GUI.WPF.Controls.Specialized
{
    /// <summary>A command shown beside the category filters of an <see cref="ICategoryBasedFilterCollection"/> (e.g. "show all").</summary>
    public interface ICategoryBasedFilterCommand
    {
        string Name { get; }
        void Execute();
    }
}
