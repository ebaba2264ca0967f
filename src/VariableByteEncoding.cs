/*
 * Reads and writes integers in a little-endian base-128 form: each byte holds 7 value bits, low
 * group first, and a set high bit means another byte follows. With sign handling, the writer stops
 * once the remaining bits are pure sign extension, and the reader copies the top payload bit of
 * the last byte upward, as in signed LEB128. Without it, values are handled as unsigned.
 */
using System.Runtime.CompilerServices;
using MeldeTia.Collections;
using System;
using Microsoft.Win32;

public static class VarintExtensions
{
    public static long ReadVarint(this byte[] buffer, ref int ptr, bool signExtend)
    {
        long result = 0;

        int bitOffsetInResult = 0;
        while(true)
        {
            // A truncated sequence throws rather than returning a partial value; ptr is left just
            // past the last byte consumed.
            if(ptr >= buffer.Length)
                throw new System.Exception("Reached the end of buffer while trying to read a packed value");
            var bitsRead = (uint)buffer[ptr++];
            result |= (long)(bitsRead & 0x7F) << bitOffsetInResult;
            if((bitsRead & 0x80) == 0)
                break;

            bitOffsetInResult += 7;
        }

        // Bit 6 of the last byte is the sign. For example, the single byte 0x7E has bit 6 set, so
        // every bit above 6 is filled, giving -2.
        if(signExtend && (result & (1L << (bitOffsetInResult + 6))) != 0)
            result |= ~((1L << (bitOffsetInResult + 6)) - 1);

        return result;
    }

    public static void WriteVarint(this CompactArray<byte> array, long value, bool trySignExtend)
    {
        bool bContinue;
        do
        {
            var rawByte = (byte)(value & 0x7F);

            if(trySignExtend)
            {
                value >>= 7;
                // Writing stops when the rest is all zeros and bit 6 is clear, or all ones and bit
                // 6 is set. For example, -2 gives raw byte 0x7E, value becomes -1, and writing
                // stops after one byte.
                bContinue = ((value != 0 || (rawByte & 0x40) != 0)
                              && (value != -1 || (rawByte & 0x40) == 0));
            }
            else
            {
                // A logical shift treats the value as unsigned. For example, 300 writes 0xAC then
                // 0x02, and a negative value takes ten bytes.
                value = (long)((ulong)value >> 7);
                bContinue = (value != 0);
            }

            if(bContinue)
                rawByte |= 0x80;

            array.Add(rawByte);
        } while(bContinue);
    }
}
