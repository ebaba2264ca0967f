// Pending: copy of ColoredBlocksViewModel from src/ESPFetcher/pldj-32el.cs, which waits for AppHost (its WindowOrderHost
// derives from it). EnumValueFilter (src/GUI/RemoteFilterControl.cs) filters these nodes.
// Delete this file when pldj-32el.cs is in the build.
using System;

public class ColoredBlocksViewModel : TreeNode, System.ComponentModel.INotifyPropertyChanged
{
    MeldeTia.Text.ColoredTextBlockCollection coloredBlocks;
    bool coloredBlocksComputed;
    MatchingFilterBase.IFilterMatcher matcher;
    Type sourceType;
    int sourceIndex;
    public ColoredBlocksViewModel(string label) : base(label) { }
    public virtual MeldeTia.Text.ColoredTextBlockCollection ColoredBlocks { get { if (!coloredBlocksComputed) { coloredBlocksComputed = true; coloredBlocks = matcher?.Highlight(Label, sourceType, sourceIndex, null); } return coloredBlocks; } }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }

    public virtual LogLevel2 GetAvailability(MatchingFilterBase.IFilterMatcher filterMatcher)
    {
        return filterMatcher != null && !filterMatcher.IsMatch(Label) ? LogLevel2.Medium : LogLevel2.None;
    }
    internal void SetSource(MatchingFilterBase.IFilterMatcher filterMatcher, Type type, int index)
    {
        coloredBlocksComputed = false;
        matcher = filterMatcher;
        sourceType = type;
        sourceIndex = index;
        OnPropertyChanged(nameof(ColoredBlocks));
    }
}
