// Pending (H7): minimal version of H3's ViewFlags (only the value its callers use); the lead merges it.
public enum ViewFlags
{
    None = 0,
}
