// What a diff view keeps for one changed block while it is shown (TextDiff.UnchangedBlock.Cache); ClearCache drops it.
public class BlockCache
{
}
