/// <summary>
/// Accumulates an order-sensitive hash: each Combine multiplies the running value by a fixed
/// constant and adds the new value, a null TypeHash? leaves it unchanged, and ToString prints the
/// value as eight unsigned hex digits.
/// </summary>
internal struct TypeHash
{
    public int Hash;

    public void Combine(int value)
    {
        Hash = Hash * -1521134295 + value;
    }

    public void Combine(TypeHash other)
    {
        Hash = Hash * -1521134295 + other.Hash;
    }

    public void Combine(TypeHash? other)
    {
        if (other.HasValue)
            Hash = Hash * -1521134295 + other.Value.Hash;
    }

    public void Combine(GlobalTypeRef typeRef, IRangeComparer comparer, ViewState state)
    {
    }

    public override string ToString()
    {
        return string.Format("0x{0:x8}", (uint)this.Hash);
    }

    public static TypeHash FromHash(int hash) {
        return new TypeHash { Hash = hash };
    }
}
