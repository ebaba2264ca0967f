/*
 * Wraps another blob reader so records stored in the opposite byte order can be decoded. The
 * constructor finds the byte range of each multi-byte integer field in the record type. On each
 * read, those ranges are reversed in place, the inner reader decodes the buffer, and the ranges
 * are reversed back, so the caller's buffer ends as it began, even if the inner read throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

internal class ByteSwappingBlobReader : IBlobReader
{
    public ByteSwappingBlobReader(IBlobReader innerReader, Type recordType)
    {
        this.inner = innerReader;
        // Only public fields are scanned. Single-byte and byte-array fields are skipped because
        // their bytes have no order to swap. Offsets come from Marshal.OffsetOf, so the record
        // type must have a marshalable layout.
        foreach (FieldInfo fieldInfo in recordType.GetFields())
        {
            if (fieldInfo.FieldType != typeof(byte[]))
            {
                TypeCode typeCode = Type.GetTypeCode(fieldInfo.FieldType);
                if (typeCode != TypeCode.SByte && typeCode != TypeCode.Byte)
                {
                    if (typeCode != TypeCode.UInt16 && typeCode != TypeCode.UInt32)
                    {
                        if (typeCode != TypeCode.UInt64)
                        {
                            if (typeCode != TypeCode.Int16)
                            {
                                if (typeCode != TypeCode.Int32)
                                {
                                    if (typeCode != TypeCode.Int64)
                                    {
                                        throw new Exception("Unexpected ELF field type: " + fieldInfo);
                                    }
                                }
                            }
                        }
                    }
                    this.fields.Add(new ByteSwappingBlobReader.FieldSpan
                    {
                        Offset = (int)Marshal.OffsetOf(recordType, fieldInfo.Name),
                        Size = Marshal.SizeOf(fieldInfo.FieldType)
                    });
                }
            }
        }
    }

    public int RecordSize
    {
        get
        {
            return this.inner.RecordSize;
        }
    }

    public object Read(byte[] buffer, int offset)
    {
        object result;
        try
        {
            // For example, a UInt32 at field offset 4 holding 01 02 03 04 is seen by the inner
            // reader as 04 03 02 01.
            foreach (ByteSwappingBlobReader.FieldSpan fieldSpan in this.fields)
            {
                fieldSpan.SwapBytes(buffer, offset);
            }
            result = this.inner.Read(buffer, offset);
        }
        finally
        {
            // Reversing a range a second time restores its original bytes.
            foreach (ByteSwappingBlobReader.FieldSpan fieldSpan2 in this.fields)
            {
                fieldSpan2.SwapBytes(buffer, offset);
            }
        }
        return result;
    }

    private IBlobReader inner;

    private List<ByteSwappingBlobReader.FieldSpan> fields = new List<ByteSwappingBlobReader.FieldSpan>();

    private struct FieldSpan
    {
        public override string ToString()
        {
            return string.Format("{0}, {1}", this.Offset, this.Size);
        }

        public void SwapBytes(byte[] buffer, int offset)
        {
            // The field's position in the buffer is the record's offset plus the field's own
            // offset.
            Array.Reverse(buffer, offset + this.Offset, this.Size);
        }

        public int Offset;

        public int Size;
    }
}
