// Pending (H7): minimal copy of the contract-file type (ESPFetcher.2.cs); the lead merges it.
public interface IRecordHandler
{
    void Add(IScriptSession session, Direction2 direction, string text);
    void Remove(IScriptSession session, System.Nullable<int> code);
}
