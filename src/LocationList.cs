/*
 * Holds a small location program made of register, offset and dereference entries, and converts it
 * to and from bytes. ExpressionBuilder collects entries on a stack and tracks whether the program
 * still needs a frame base or call-frame address. Until that need is met, Build returns null.
 * Serialize writes a one-byte count followed by each entry's kind byte and operand, and
 * Deserialize reverses it through LocationEntry.Read. ToLocation collapses the few entry patterns
 * that map onto a register or a register-based dereference into a Location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class LocationList
{
    public readonly LocationEntry[] Entries;
    /// <summary>
    /// Set by VariableLocator.GetLocation when the variable's program was relative to the frame
    /// base. Serialize does not write it.
    /// </summary>
    public bool RequiresFrameBase;
    public LocationList(LocationEntry[] entries)
    {
        Entries = entries;
    }
    public override string ToString()
    {
        // Entries are joined in array order. For lists made by ExpressionBuilder, that is the
        // reverse of push order.
        return string.Join(" ", Entries.EnsureNotNull().ArraySelect(i => i.ToString()));
    }
    public static void Serialize(BinaryStreamWriter writer, LocationList list)
    {
        // A null list and a null Entries array both serialize as a zero count. More than 255
        // entries cannot fit the one-byte count, so they throw.
        int count = list?.Entries?.Length ?? 0;
        if (count > byte.MaxValue)
            throw new Exception("Too many location entries: " + count);
        writer.WriteByte((byte)count);
        if (count > 0)
        {
            foreach (var e in list.Entries)
                e.Write(writer);
        }
    }
    public static LocationList Deserialize(ref BinaryBlockReader reader)
    {
        // A zero count yields null, so an empty list written by Serialize reads back as null
        // rather than as an empty LocationList.
        int count = reader.ReadByte();
        if (count == 0)
            return null;

        LocationEntry[] entries = new LocationEntry[count];
        for (int i = 0; i < count; i++)
            entries[i] = LocationEntry.Read(ref reader);
        return new LocationList(entries);
    }

    /// <summary>
    /// Only lists that begin with a register entry are recognised; any other shape, including a
    /// null or empty Entries array, returns null. The patterns are: [r] gives rN; [r, *] gives
    /// *(rN+0); [r, +k, *] gives *(rN+k); [r, +k] gives rN + k. For example, [r6, +16, *] becomes
    /// *(r6+16).
    /// </summary>
    public Location ToLocation()
    {
        if (Entries?.FirstOrDefault() is LocationEntry.RegisterEntry e)
        {
            if (Entries.Length == 1)
                return new Location.RegisterLocation(e.Register);

            if ((Entries.Length == 2) && (Entries[1] is LocationEntry.DereferenceEntry))
                return new Location.RegisterOffsetLocation(e.Register, 0);
            if ((Entries.Length == 3) && (Entries[1] is LocationEntry.OffsetEntry c) && (Entries[2] is LocationEntry.DereferenceEntry))
                return new Location.RegisterOffsetLocation(e.Register, c.Offset);

            if ((Entries.Length == 2) && (Entries[1] is LocationEntry.OffsetEntry c2))
                return new Location.RegisterLocation(e.Register) { Offset = c2.Offset };
        }
        return null;
    }

    public abstract class LocationEntry
    {
        /// <summary>
        /// The implicit values 0, 1 and 2 are the kind bytes on the wire, so reordering members
        /// changes the serialized format.
        /// </summary>
        private enum EntryKind
        {
            Offset,
            Dereference,
            Register,
        };

        internal abstract void Write(BinaryStreamWriter writer);

        /// <summary>
        /// Reads the kind byte and dispatches to the matching reader. Any byte outside 0..2 throws
        /// NotSupportedException.
        /// </summary>
        internal static LocationEntry Read(ref BinaryBlockReader reader)
        {
            EntryKind type = (EntryKind)reader.ReadByte();
            switch (type)
            {
                case EntryKind.Offset:
                    return OffsetEntry.ReadOffset(ref reader);
                case EntryKind.Dereference:
                    return DereferenceEntry.ReadDereference(ref reader);
                case EntryKind.Register:
                    return RegisterEntry.ReadRegister(ref reader);
                default:
                    throw new NotSupportedException(("Invalid entry type: " + type));
            }
        }

        public class RegisterEntry : LocationEntry
        {
            public readonly int Register;
            public RegisterEntry(int register)
            {
                Register = register;
            }
            public override string ToString()
            {
                return string.Format("r{0}", Register);
            }
            internal override void Write(BinaryStreamWriter writer)
            {
                writer.WriteByte((byte)EntryKind.Register);
                // Stored in two bytes after the kind byte, so the serialized form holds register
                // numbers of at most 16 bits.
                writer.WriteUInt16((UInt16)Register);
            }
            internal static LocationEntry ReadRegister(ref BinaryBlockReader reader)
            {
                return new LocationEntry.RegisterEntry(reader.ReadInt16());
            }
        }

        public class OffsetEntry : LocationEntry
        {
            public int Offset;
            public OffsetEntry(int offset)
            {
                Offset = offset;
            }
            public override string ToString()
            {
                return string.Format("+{0}", Offset);
            }
            internal override void Write(BinaryStreamWriter writer)
            {
                writer.WriteByte((byte)EntryKind.Offset);
                // Offsets take four bytes, so an offset entry occupies five bytes including its
                // kind byte.
                writer.WriteInt32(Offset);
            }
            internal static LocationEntry ReadOffset(ref BinaryBlockReader reader)
            {
                return new LocationEntry.OffsetEntry(reader.ReadInt32());
            }
        }

        public class DereferenceEntry : LocationEntry
        {
            public override string ToString()
            {
                return "*";
            }
            internal override void Write(BinaryStreamWriter writer)
            {
                // Dereference has no operand. Only the kind byte is written, and reading it
                // consumes nothing further.
                writer.WriteByte((byte)EntryKind.Dereference);
            }
            internal static LocationEntry ReadDereference(ref BinaryBlockReader reader)
            {
                return new LocationEntry.DereferenceEntry();
            }
        }
    }

    /// <summary>
    /// Entries are kept on a stack, so Build's ToArray returns them last-pushed first. Pushing an
    /// offset and then a register therefore produces [r, +k], the order ToLocation expects.
    /// </summary>
    public class ExpressionBuilder
    {
        private readonly Stack<LocationEntry> builderStack = new Stack<LocationEntry>();
        public enum BuildState { Complete, NeedsCallFrame, NeedsFrameBase }
        /// <summary>
        /// Defaults to Complete. Any other value blocks Build until SetState or the caller resets
        /// it.
        /// </summary>
        BuildState remainderDisposition;

        public bool Push(LocationEntry element)
        {
            builderStack.Push(element);
            return true;
        }

        /// <summary>
        /// Only a builder in the Complete state accepts a new state. The first pending requirement
        /// wins, and a second TrySetState returns false without changing anything.
        /// </summary>
        public bool TrySetState(BuildState operation)
        {
            if (remainderDisposition != BuildState.Complete)
                return false;
            remainderDisposition = operation;
            return true;
        }
        public LocationList Build()
        {
            // Returns null while a frame base or call frame is still needed.
            if (remainderDisposition != BuildState.Complete)
                return null;
            return new LocationList(builderStack.ToArray());
        }

        /// <summary>
        /// Unlike TrySetState, this overwrites any pending state. Called with no argument, it marks
        /// the builder Complete.
        /// </summary>
        public void SetState(BuildState disposition = BuildState.Complete)
        {
            remainderDisposition = disposition;
        }

        public BuildState State => remainderDisposition;

        public override string ToString()
        {
            return string.Join(" ", builderStack.EnsureNotNull().ArraySelect(i => i.ToString())) + string.Format(" (remainder={0})", remainderDisposition);
        }

        public void PushDereference(int offset)
        {
            builderStack.Push(new LocationEntry.DereferenceEntry());
            AddOffset(offset);
        }

        /// <summary>
        /// Zero offsets are dropped. If the top entry is already an offset, the two are summed
        /// instead of a new entry being added: pushing +8 and then calling AddOffset(-4) leaves a
        /// single +4.
        /// </summary>
        public void AddOffset(int offset)
        {
            if (offset == 0)
                return;

            if (builderStack.Count > 0)
            {
                if (builderStack.Peek() is LocationEntry.OffsetEntry c)
                {
                    c.Offset += offset;
                    return;
                }
            }
            builderStack.Push(new LocationEntry.OffsetEntry(offset));
        }
    }
}
