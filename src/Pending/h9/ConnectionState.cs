// Pending (H9): copy of the contract-file enum (ESPFetcher.2.cs), for librasrc/csharp.cs (the Tokenizer the JSON
// reader uses, which ESPIDFSelectionDialog reads the tag lists with); the lead merges it.
public enum ConnectionState : int
{
    Disconnected = 0,
    Connected = 1,
}
