/// <summary>
/// Represents a resolved variable location in one of two shapes: a register, optionally plus a
/// constant, rendered as "rN + k", or a memory cell read through a base register plus offset,
/// rendered as "*(rN+k)". LocationList.ToLocation produces both shapes.
/// </summary>
public abstract class Location
{
    public class RegisterLocation : Location
    {
        public int Register;
        public int Offset;
        public RegisterLocation(int register)
        {
            Register = register;
        }

        public override string ToString()
        {
            if (Offset != 0)
                return string.Format("r{0} + {1}", Register, Offset);
            return string.Format("r{0}", Register);
        }
    }

    public class RegisterOffsetLocation : Location
    {
        public int BaseRegister;
        public int Offset;
        public RegisterOffsetLocation(int baseRegister, int offset)
        {
            BaseRegister = baseRegister;
            Offset = offset;
        }

        public override string ToString()
        {
            return string.Format("*(r{0}+{1})", BaseRegister, Offset);
        }
    }
}
