// Copies from src/ESPFetcher.cs (out of the build: it waits on the contract files) and of H2's finished
// contracts in src/Core/Trees/TreeNodeContracts.cs.pending (waiting for the same files).
using System.Collections.Generic;

public struct NodeInfo
{
    public IExpandable Node;
    public string Label;
    public bool HasChildren;
    public bool IsFirstEnabledRoot;
    public bool IsLastEnabledSibling;
    public int Depth;
    public bool IsCollapsed;
    public ulong LevelBits;
    public List<int> DeepLevels;
    public int Scratch;

    public override string ToString()
    {
        return Label;
    }
}

public static class NodeTraversal
{
    public static bool? ResolveResult(ref bool? cached, LogLevel2 level)
    {
        switch (level)
        {
            case LogLevel2.Low:
                cached = new bool?(false);
                return new bool?(false);

            case LogLevel2.None:
                cached = new bool?(true);
                return new bool?(true);

            case LogLevel2.High:
                cached = new bool?(false);
                return new bool?(true);

            case LogLevel2.Critical:
                return new bool?(true);

            default:
                return null;
        }
    }
}

public interface IAnalyzer : IHasState
{
    void Analyze(NodeChangeArgs args);
    System.IDisposable Begin(bool forceUpdate = false);
    string Kind { get; }
    NodeInfo GetNode(int index);
}

public interface IObservableList<T> : IList<T>
{
    event EventCallback<IObservableList<T>, NodeChangeArgs> Changed;
    void AddRange<T1>(IEnumerable<T1> items) where T1 : T;
    void InsertRange<T1>(int index, IEnumerable<T1> items) where T1 : T;
    void Sort(System.Comparison<T> comparison);
}
