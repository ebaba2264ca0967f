// Pending (H17): ItemBag from the contract file src/ESPFetcher.2.cs (owner H3), as declared there.
public struct ItemBag {
    public ObjectCoverage[] Items;
}
