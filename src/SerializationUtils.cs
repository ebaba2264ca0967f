/*
 * Serializes an object into the compact binary layout that BlockDeserializer reads back, writing
 * to a MemoryStream and returning its bytes. Write recurses over the declared type. Strings and
 * byte arrays get a 4-byte length prefix, integers and enums their BitConverter bytes, and arrays
 * a count followed by each element. Types from the root value's assembly, or marked Serializable,
 * are written as their public instance fields in GetFields order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MeldeTia.Tools;

public class BlockSerializer
{
	static void Write(Stream stm, string str)
	{
		var bytes = Encoding.UTF8.GetBytes(str);
		stm.WriteAll(BitConverter.GetBytes(bytes.Length));
		stm.WriteAll(bytes);
	}
	static void Write(Stream stm, object value, Assembly targetAssembly, Type type, SerializeOptions flags)
	{
		// Nullable values get a 0 byte for null, or a 1 byte followed by the underlying value
		// written using its runtime type.
		if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			if (value == null)
				stm.WriteAll(new byte[1]);
			else
			{
				stm.WriteAll(new byte[] { 1 });
				Write(stm, value, targetAssembly, value.GetType(), flags);
			}
			return;
		}
		// With NullMarkers, reference values get the same presence byte, which the reader expects
		// before every class type.
		if (type.IsClass && (flags & SerializeOptions.NullMarkers) != 0)
		{
			if (value == null)
			{
				stm.WriteAll(new byte[1]);
				return;
			}
			else
			{
				stm.WriteAll(new byte[] { 1 });
			}
		}
		// Without a marker, a null string or byte array is written as empty and reads back as ""
		// or a zero-length array. Other nulls cannot be encoded.
		if (value == null)
		{
			if (type == typeof(string))
				value = "";
			else if (type == typeof(byte[]))
				value = new byte[0];
			else
				throw new Exception("Could not obtain default value for the null field of type " + type);
		}

		if (value is string)
		{
			Write(stm, (string)value);
			return;
		}
		if (value is int)
		{
			stm.WriteAll(BitConverter.GetBytes((int)value));
			return;
		}
		if (value is uint)
		{
			stm.WriteAll(BitConverter.GetBytes((uint)value));
			return;
		}
		if (value is ulong)
		{
			stm.WriteAll(BitConverter.GetBytes((ulong)value));
			return;
		}
		if (value is long)
		{
			stm.WriteAll(BitConverter.GetBytes((long)value));
			return;
		}
		if (value is byte)
		{
			stm.WriteAll(new byte[] { (byte)value });
			return;
		}
		if (value is bool)
		{
			bool b = (bool)value;
			stm.WriteAll(new byte[] { (byte)(b ? 1 : 0) });
			return;
		}
		// Enums are written as their Int32 value.
		if (type.IsEnum)
		{
			stm.WriteAll(BitConverter.GetBytes(Convert.ToInt32(value)));
			return;
		}

		if (value is byte[])
		{
			var arr = (byte[])value;
			stm.WriteAll(BitConverter.GetBytes(arr.Length));
			stm.WriteAll(arr);
			return;
		}

		if (value is Array)
		{
			var arr = (Array)value;
			var elemType = type.GetElementType();
			stm.WriteAll(BitConverter.GetBytes(arr.Length));
			for (int i = 0; i < arr.Length; i++)
				Write(stm, arr.GetValue(i), targetAssembly, elemType, flags);
			return;
		}

		if (type.Assembly == targetAssembly || type.GetCustomAttributes(typeof(SerializableAttribute), false).FirstOrDefault() != null)
		{
			foreach (var fld in type.GetFields())
			{
				if (!fld.IsStatic)
					Write(stm, fld.GetValue(value), targetAssembly, fld.FieldType, flags);
			}
			return;
		}
		throw new Exception("Unsupported type: " + type);
	}

	public static byte[] Serialize(object value, SerializeOptions flags = SerializeOptions.None)
	{
		using (var stm = new MemoryStream())
		{
			// The value must not be null, since its type decides both the layout and which
			// assembly's types are written field by field.
			Write(stm, value, value.GetType().Assembly, value.GetType(), flags);
			return stm.ToArray();
		}
	}

	[Flags]
	public enum SerializeOptions
	{
		None					= 0,
		/// <summary>
		/// Adds presence bytes before reference values, so reader and writer must use the same
		/// options.
		/// </summary>
		NullMarkers				= 1,
	}
}
