// Copy from ESPFetcher.2.cs (out of the build until H3 brings it in); TextDiff.ChangeBlock.Cache only holds one.
public interface IPageLoader
{
}
