// Pending (H9): minimal version of H3's IBufferInfo: what ITextInfo.GetInfo() returns and ESPIDFManager.Deploy takes
// (the download of one tool version); no member is used through it. The lead merges it.
public interface IBufferInfo
{
}
