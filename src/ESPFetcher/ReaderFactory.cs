/*
 * Decodes typed argument values from a PayloadReader and can also render them as display text.
 * Each value kind is a small wrapper struct paired with a reader class that implements
 * IValueReader. Read returns the typed value, and ReadText returns it as a string. CreateReader
 * picks the reader by checking the requested type against each supported type in turn. It returns
 * null for NoArgument and throws for any other type. Each Read or ReadText call pulls one value's
 * bytes from the reader, so a caller uses one of the two per value.
 */
using System;

internal static partial class ReaderFactory
{
	public struct UnsignedId
	{
		public class UnsignedIdReader : IValueReader<UnsignedId>
		{
			public string ReadText(PayloadReader reader)
			{
				return Read(reader).ToString();
			}

			public UnsignedId Read(PayloadReader reader)
			{
				return new UnsignedId(reader.ReadUnsignedVarInt());
			}
		}

		public readonly ulong Value;

		/// <summary>
		/// The cast keeps only the low 32 bits in an unchecked context. For example, 0x1_0000_0005
		/// gives 5 and 0xFFFFFFFF gives -1.
		/// </summary>
		public int Low32Bits => (int)Value;

		public UnsignedId(ulong value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return $"{Value}";
		}
	}

	public struct SignedId
	{
		public class SignedIdReader : IValueReader<SignedId>
		{
			public string ReadText(PayloadReader reader)
			{
				return Read(reader).ToString();
			}

			public SignedId Read(PayloadReader reader)
			{
				return new SignedId(reader.ReadSignedVarInt());
			}
		}

		public readonly long Value;

		/// <summary>
		/// The cast truncates to the low 32 bits, so -1 stays -1 and 0x1_0000_0002 gives 2.
		/// </summary>
		public int Low32Bits => (int)Value;

		public SignedId(long value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return $"{Value}";
		}
	}

	public struct HexId
	{
		public class HexIdReader : IValueReader<HexId>
		{
			public string ReadText(PayloadReader reader)
			{
				return Read(reader).ToString();
			}

			public HexId Read(PayloadReader reader)
			{
				return new HexId(reader.ReadHex());
			}
		}

		public readonly ulong Value;

		public HexId(ulong value)
		{
			Value = value;
		}

		public override string ToString()
		{
			// x8 pads to at least eight lowercase hex digits but never truncates. For example, 255
			// prints as 0x000000ff.
			return $"0x{Value:x8}";
		}
	}

	/// <summary>
	/// Read yields the decoded value and ReadText yields a display string. Both take the same
	/// encoded value from the reader.
	/// </summary>
	internal interface IValueReader<T1>
	{
		T1 Read(PayloadReader reader);

		string ReadText(PayloadReader reader);
	}

	/// <summary>
	/// Wraps a fixed-width primitive so that it fits the same IValueReader pattern as the
	/// variable-length kinds.
	/// </summary>
	public struct Fixed<T1>
	{
		public readonly T1 Value;

		public ulong Offset
		{
			get;
		}

		public ulong Size
		{
			get;
		}

		public Fixed(T1 value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return $"{Value}";
		}
	}

	public class ByteReader : IValueReader<Fixed<byte>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<byte> Read(PayloadReader reader)
		{
			return new Fixed<byte>(reader.ReadByte());
		}
	}

	public class SByteReader : IValueReader<Fixed<sbyte>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<sbyte> Read(PayloadReader reader)
		{
			// The byte is reinterpreted as signed, so 0xFF becomes -1.
			return new Fixed<sbyte>((sbyte)reader.ReadByte());
		}
	}

	public class UInt16Reader : IValueReader<Fixed<ushort>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<ushort> Read(PayloadReader reader)
		{
			return new Fixed<ushort>(reader.ReadUInt16());
		}
	}

	public class Int16Reader : IValueReader<Fixed<short>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<short> Read(PayloadReader reader)
		{
			return new Fixed<short>(reader.ReadInt16());
		}
	}

	public class UInt32Reader : IValueReader<Fixed<uint>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<uint> Read(PayloadReader reader)
		{
			return new Fixed<uint>(reader.ReadUInt32());
		}
	}

	public class Int32Reader : IValueReader<Fixed<int>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<int> Read(PayloadReader reader)
		{
			return new Fixed<int>(reader.ReadInt32());
		}
	}

	public class UInt64Reader : IValueReader<Fixed<ulong>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<ulong> Read(PayloadReader reader)
		{
			return new Fixed<ulong>(reader.ReadUInt64());
		}
	}

	public class Int64Reader : IValueReader<Fixed<long>>
	{
		public string ReadText(PayloadReader reader)
		{
			return Read(reader).ToString();
		}

		public Fixed<long> Read(PayloadReader reader)
		{
			return new Fixed<long>(reader.ReadInt64());
		}
	}

	public struct ByteBlock
	{
		public class ByteBlockReader : IValueReader<ByteBlock>
		{
			public string ReadText(PayloadReader reader)
			{
				// The length prefix is an unsigned varint cast to int. The payload is skipped
				// rather than copied, so the text shows only the count, for example "(16 bytes)".
				int num = (int)reader.ReadUnsignedVarInt();
				reader.Skip(num);
				return $"({num} bytes)";
			}

			public ByteBlock Read(PayloadReader reader)
			{
				int num = (int)reader.ReadUnsignedVarInt();
				return new ByteBlock(reader.ReadBytes(num));
			}
		}

		public readonly byte[] Bytes;

		public ByteBlock(byte[] value)
		{
			Bytes = value;
		}

		public override string ToString()
		{
			// Interpolating a byte array prints its type name, not its contents.
			return $"{Bytes}";
		}
	}

	public struct ExtendedId
	{
		public class ExtendedIdReader : IValueReader<ExtendedId>
		{
			public string ReadText(PayloadReader reader)
			{
				return Read(reader).ToString();
			}

			public ExtendedId Read(PayloadReader reader)
			{
				// The width depends on Is64Bit: eight bytes when it is set, otherwise four bytes
				// widened to ulong.
				return new ExtendedId(reader.Is64Bit ? reader.ReadUInt64() : reader.ReadUInt32());
			}
		}

		public ulong Value;

		public ExtendedId(ulong value)
		{
			Value = value;
		}

		public override string ToString()
		{
			// No padding is applied, so 31 prints as 0x1f.
			return $"0x{Value:x}";
		}
	}

	/// <summary>
	/// Each branch matches the exact type, so a type that is not listed, such as
	/// Fixed&lt;float&gt;, reaches the exception. The cast through object is needed because a
	/// concrete reader cannot convert straight to IValueReader&lt;T1&gt; for a generic T1.
	/// </summary>
	internal static IValueReader<T1> CreateReader<T1>()
	{
		// Null means there is no value to decode, so callers must check for it before reading.
		if (typeof(T1) == typeof(NoArgument))
		{
			return null;
		}
		if (typeof(T1) == typeof(UnsignedId))
		{
			return (IValueReader<T1>)(object)new UnsignedId.UnsignedIdReader();
		}
		if (typeof(T1) == typeof(SignedId))
		{
			return (IValueReader<T1>)(object)new SignedId.SignedIdReader();
		}
		if (typeof(T1) == typeof(HexId))
		{
			return (IValueReader<T1>)(object)new HexId.HexIdReader();
		}
		if (typeof(T1) == typeof(Fixed<byte>))
		{
			return (IValueReader<T1>)(object)new ByteReader();
		}
		if (typeof(T1) == typeof(Fixed<sbyte>))
		{
			return (IValueReader<T1>)(object)new SByteReader();
		}
		if (typeof(T1) == typeof(Fixed<ushort>))
		{
			return (IValueReader<T1>)(object)new UInt16Reader();
		}
		if (typeof(T1) == typeof(Fixed<short>))
		{
			return (IValueReader<T1>)(object)new Int16Reader();
		}
		if (typeof(T1) == typeof(Fixed<uint>))
		{
			return (IValueReader<T1>)(object)new UInt32Reader();
		}
		if (typeof(T1) == typeof(Fixed<int>))
		{
			return (IValueReader<T1>)(object)new Int32Reader();
		}
		if (typeof(T1) == typeof(Fixed<ulong>))
		{
			return (IValueReader<T1>)(object)new UInt64Reader();
		}
		if (typeof(T1) == typeof(Fixed<long>))
		{
			return (IValueReader<T1>)(object)new Int64Reader();
		}
		if (typeof(T1) == typeof(ByteBlock))
		{
			return (IValueReader<T1>)(object)new ByteBlock.ByteBlockReader();
		}
		if (typeof(T1) == typeof(ExtendedId))
		{
			return (IValueReader<T1>)(object)new ExtendedId.ExtendedIdReader();
		}
		// The message includes the requested type's name to help locate the unsupported format.
		throw new Exception("Unsupported argument format: " + typeof(T1));
	}
}
