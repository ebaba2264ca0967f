// Pending (H19): IResultFactory from the contract file ESPFetcher.2.cs (owner H3/H16), for LocationTarget (outline drag) and DocumentTarget. Delete once it is in the build.
public interface IResultFactory {
    DocumentScopeSource Create();
}
