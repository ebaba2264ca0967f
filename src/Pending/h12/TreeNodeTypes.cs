// Copies from src/ESPFetcher.cs (out of the build: it waits on the contract files) and of H2's finished
// contracts in src/Core/Trees/TreeNodeContracts.cs.pending (waiting for the same files).
using System.Collections.Generic;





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
