// Pending (H5): IServiceHost from the contract file ESPFetcher.2.cs (owner H3).
public interface IServiceHost {
    void Start();
    void Stop();
}
