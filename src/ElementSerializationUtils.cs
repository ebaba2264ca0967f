/*
 * Reads values back from the byte layout BlockSerializer writes, advancing a shared offset through
 * the buffer as each piece is consumed. ParseValue dispatches on the target type. Strings and
 * primitives are read directly, and arrays are read as a count followed by their elements. Types
 * from the root type's assembly, or marked Serializable, go through ParseObject, which fills
 * public instance fields in reflection order and recurses. The Read helpers and single-byte reads
 * check the remaining length first and throw CorruptBlockException when the buffer is too short.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

public static class BlockDeserializer
{
	public class CorruptBlockException : Exception
	{
		public CorruptBlockException() : base("Raw block corrupt") { }
	}
	/// <summary>
	/// The layout is a 4-byte length in BitConverter's byte order, then that many UTF-8 bytes. On a
	/// little-endian machine, 03 00 00 00 61 62 63 yields "abc" and moves ptr by 7.
	/// </summary>
	public static string ReadString(byte[] buffer, ref int ptr)
	{
		if (ptr + 4 > buffer.Length)
			throw new CorruptBlockException();
		int len = BitConverter.ToInt32(buffer, ptr);
		ptr += 4;
		if (ptr + len > buffer.Length)
			throw new CorruptBlockException();
		string result = Encoding.UTF8.GetString(buffer, ptr, len);
		ptr += len;
		return result;
	}
	public static int ReadInt32(byte[] buffer, ref int ptr)
	{
		if (ptr + 4 > buffer.Length)
			throw new CorruptBlockException();
		int result = BitConverter.ToInt32(buffer, ptr);
		ptr += 4;
		return result;
	}
	public static long ReadInt64(byte[] buffer, ref int ptr)
	{
		if (ptr + 8 > buffer.Length)
			throw new CorruptBlockException();
		long result = BitConverter.ToInt64(buffer, ptr);
		ptr += 8;
		return result;
	}

	static object ParseObject(byte[] buffer, Type t, ref int ptr, BlockSerializer.SerializeOptions flags)
	{
		if (t.IsArray)
			return ParseValue(buffer, t, ref ptr, t.Assembly, flags);

		// Needs a public parameterless constructor, and fields must appear in the same GetFields
		// order the writer used.
		object ret = Activator.CreateInstance(t);
		foreach (var f in t.GetFields())
		{
			if (f.IsStatic)
				continue;
			f.SetValue(ret, ParseValue(buffer, f.FieldType, ref ptr, t.Assembly, flags));
		}
		return ret;
	}


	static object ParseValue(byte[] buffer, Type t, ref int ptr, Assembly targetAssembly, BlockSerializer.SerializeOptions flags)
	{
		// Nullable values carry one flag byte before the underlying value, with zero meaning null.
		if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			if (ptr >= buffer.Length)
				throw new CorruptBlockException();
			bool isNull = (buffer[ptr++] == 0);
			if (isNull)
				return null;
			return ParseValue(buffer, Nullable.GetUnderlyingType(t), ref ptr, targetAssembly, flags);
		}

		// With NullMarkers, every reference type (strings and arrays included) is preceded by the
		// same flag byte.
		if (t.IsClass && (flags & BlockSerializer.SerializeOptions.NullMarkers) != 0)
		{
			if (ptr >= buffer.Length)
				throw new CorruptBlockException();
			bool isNull = (buffer[ptr++] == 0);
			if (isNull)
				return null;
		}

		if (t == typeof(string))
			return ReadString(buffer, ref ptr);
		if (t == typeof(int))
			return ReadInt32(buffer, ref ptr);
		if (t == typeof(uint))
			return (uint)ReadInt32(buffer, ref ptr);
		if (t == typeof(ulong))
			return (ulong)ReadInt64(buffer, ref ptr);
		if (t == typeof(long))
			return ReadInt64(buffer, ref ptr);
		if (t == typeof(bool))
		{
			if (ptr >= buffer.Length)
				throw new CorruptBlockException();
			return (buffer[ptr++] != 0);
		}
		if (t == typeof(byte))
		{
			if (ptr >= buffer.Length)
				throw new CorruptBlockException();
			return buffer[ptr++];
		}
		// Enums are stored as 32-bit integers and returned as int.
		if (t.IsEnum)
			return ReadInt32(buffer, ref ptr);

		if (t.IsArray)
		{
			var count = ReadInt32(buffer, ref ptr);
			var arr = (Array)t.GetConstructor(new Type[] { typeof(int) }).Invoke(new object[] { count });
			// Byte arrays are copied in one block instead of element by element.
			if (t == typeof(byte[]))
			{
				System.Array.Copy(buffer, ptr, arr, 0, count);
				ptr += count;
				return arr;
			}
			var elemType = t.GetElementType();
			for (int i = 0; i < count; i++)
			{
				var elem = ParseValue(buffer, elemType, ref ptr, targetAssembly, flags);
				arr.SetValue(elem, i);
			}
			return arr;
		}

		// Nested types are parsed only if they belong to the root type's assembly or carry
		// [Serializable]; anything else is rejected.
		if (t.Assembly == targetAssembly || t.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
			return ParseObject(buffer, t, ref ptr, flags);

		throw new Exception("Unsupported type: " + t);
	}

	/// <summary>
	/// Parses from ptr, which defaults to the buffer start. Because ptr is passed by value, the
	/// caller cannot see how many bytes were consumed.
	/// </summary>
	public static T Deserialize<T>(byte[] buffer, int ptr = 0, BlockSerializer.SerializeOptions flags = BlockSerializer.SerializeOptions.None)
	{
		return (T)ParseValue(buffer, typeof(T), ref ptr, typeof(T).Assembly, flags);
	}
}
