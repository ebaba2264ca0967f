// Pending (H5): IValueSource<T1> from the contract file ESPFetcher.2.cs (owner H2); AsyncFileWriter.cs implements it.
public interface IValueSource<T1> {
    T1 Value { get; }
}
