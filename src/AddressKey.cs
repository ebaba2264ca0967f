/// <summary>
/// Abstract base key that forces each subclass to define its own value equality and hashing, so
/// keys can be used in dictionaries and hash sets; FunctionAddress is equal to another only when
/// both the address and the function flag match.
/// </summary>
public abstract class AddressKey
{
    public abstract override int GetHashCode();

    public abstract override bool Equals(object obj);

    public class FunctionAddress : AddressKey
    {
        public readonly ulong Address;
        public readonly bool IsFunction;

        public FunctionAddress(ulong address, bool isFunction)
        {
            Address = address;
            IsFunction = isFunction;
        }

        public override bool Equals(object obj)
        {
            FunctionAddress other = obj as FunctionAddress;
            return other != null && Address == other.Address && IsFunction == other.IsFunction;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 2043092676;
                // Combines both fields, so the same address with a different flag usually hashes
                // differently.
                hash = hash * -1521134295 + Address.GetHashCode();
                hash = hash * -1521134295 + IsFunction.GetHashCode();
                return hash;
            }
        }

        public override string ToString()
        {
            // For example, address 0x1000 flagged as a function gives "0x0000000000001000
            // [function]", and the trailing space is there even without the flag.
            return string.Format("0x{0:x16} ", Address) + (IsFunction ? "[function]" : "");
        }
    }
}
