/*
 * Converts between 64-bit values, bit fields inside them, and their hex, binary, octal and decimal
 * string forms. A bit field is given by its offset from the least significant bit and its length,
 * and masks come from LowBitsMask, so a length of 64 covers the whole value. HexToDouble,
 * HexToFloat, HexToFloatPair and HexToDecimalString catch parse failures and hand back the input
 * unchanged, while HexToUInt64 and the octal and decimal parsers let the exception through.
 * GetBitsAsBinary and ReplaceBitsInHex chain a parse, a bit-field operation and a formatter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

public class BitHelper
{
	// The lowest iLength bits set; all 64 for a length of 64 (a shift by 64 would wrap to 0)
	static ulong LowBitsMask(int iLength) => iLength >= 64 ? ulong.MaxValue : ((ulong)1 << iLength) - 1;

	/// <summary>
	/// Example: GetBits(0xF0, 4, 4) shifts right by 4 and masks with 0xF, giving 0xF.
	/// </summary>
	public static ulong GetBits(ulong uValue, int iOffset, int iLength)
	{
		ulong uMask = LowBitsMask(iLength);
		ulong uResult = 0;
		uResult = (uValue >> iOffset) & uMask;
		return uResult;
	}

	/// <summary>
	/// Example: SetBits(0xFF, 4, 4, 0x3) clears bits 4..7 to get 0x0F, then ORs in 0x30, giving
	/// 0x3F.
	/// </summary>
	public static ulong SetBits(ulong uSource, int iOffset, int iLength, ulong uVal)
	{
		// make mask with 0 bits in the right place
		ulong uMask = LowBitsMask(iLength);
		uMask <<= iOffset;
		uMask = ~uMask;

		// clear bits
		uSource &= uMask;

		// make value
		uVal <<= iOffset;
		// uMask is inverted at this point, so ~uMask is the field mask again; bits of uVal beyond
		// iLength are dropped.
		uVal &= ~uMask;

		// save value
		uSource |= uVal;
		return uSource;
	}

	/// <summary>
	/// Reinterprets the 64-bit pattern as a double rather than converting the number, so
	/// "0x3FF0000000000000" becomes "1". Only a lower-case "0x" is stripped here.
	/// </summary>
	public static string HexToDouble(string sVal)
	{
		try
		{
			string sVal2 = sVal; if (sVal2.StartsWith("0x")) sVal2 = sVal2.Substring("0x".Length);
			ulong uVal;
			if (!ulong.TryParse(sVal2, NumberStyles.AllowHexSpecifier, null, out uVal))
				return sVal;

			double dVal = BitConverter.ToDouble(BitConverter.GetBytes(uVal), 0);
			return dVal.ToString();
		}
		catch
		{
			return sVal;
		}
	}

    /// <summary>
    /// The first entry is the float in bytes 0-3 of BitConverter.GetBytes(uVal), the second the
    /// float in bytes 4-7. If parsing fails, the result is a one-element array holding the input.
    /// </summary>
    public static string[] HexToFloatPair(string sVal)
    {
        try
        {
            string sVal2 = sVal; if (sVal2.StartsWith("0x")) sVal2 = sVal2.Substring("0x".Length);
            ulong uVal;
            if (!ulong.TryParse(sVal2, NumberStyles.AllowHexSpecifier, null, out uVal))
                return new string[] { sVal };

            byte[] buf = BitConverter.GetBytes(uVal);
            float fVal2 = BitConverter.ToSingle(buf, 0);
            float fVal = BitConverter.ToSingle(buf, 4);
            return new string[] { fVal2.ToString(), fVal.ToString() };
        }
        catch
        {
            return new string[] { sVal };
        }
    }

    /// <summary>
    /// The 32-bit form: more than 8 significant hex digits fail the uint parse, and the input comes
    /// back unchanged.
    /// </summary>
    public static string HexToFloat(string sVal)
    {
        try
        {
            string sVal2 = sVal; if (sVal2.StartsWith("0x")) sVal2 = sVal2.Substring("0x".Length);
            uint uVal;
            if (!uint.TryParse(sVal2, NumberStyles.AllowHexSpecifier, null, out uVal))
                return sVal;

            float fVal = BitConverter.ToSingle(BitConverter.GetBytes(uVal), 0);
            return fVal.ToString();
        }
        catch
        {
            return sVal;
        }
    }

	/// <summary>
	/// Renders the hex value as unsigned decimal text, so "0xff" becomes "255".
	/// </summary>
	public static string HexToDecimalString(string sVal)
	{
		try
		{
			string sVal2 = sVal; if (sVal2.StartsWith("0x")) sVal2 = sVal2.Substring("0x".Length);
			ulong uVal;
			if (!ulong.TryParse(sVal2, NumberStyles.AllowHexSpecifier, null, out uVal))
				return sVal;

			return uVal.ToString();
		} catch
		{
			return sVal;
		}
	}

	/// <summary>
	/// Accepts a "0x" prefix in either case. iLen is the number of digits after the prefix, so "0x"
	/// alone returns true with iLen 0. Null or empty returns false with iLen -1.
	/// </summary>
	public static bool IsHexString(string sVal, out int iLen)
	{
		iLen = -1;
		if (String.IsNullOrEmpty(sVal))
			return false;
		if (sVal.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
			sVal = sVal.Substring("0x".Length);

		for (int i = 0; i < sVal.Length; i++)
		{
			switch (sVal[i])
			{
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
				case 'A':
				case 'B':
				case 'C':
				case 'D':
				case 'E':
				case 'F':
				case 'a':
				case 'b':
				case 'c':
				case 'd':
				case 'e':
				case 'f':
					continue;

				default:
					return false;
			}
		}
		iLen = sVal.Length;
		return true;
	}
	public static bool IsHexString(string sVal)
	{
		int iLen;
		return IsHexString(sVal, out iLen);
	}

	/// <summary>
	/// True only for a non-empty string made entirely of '0' and '1'.
	/// </summary>
	public static bool IsBinaryString(string sVal)
	{
		if (String.IsNullOrEmpty(sVal))
			return false;

		for (int i = 0; i < sVal.Length; i++)
		{
			if (sVal[i]=='1' || sVal[i]=='0')
				continue;
			return false;
		}
		return true;
	}

    /// <summary>
    /// Bits are written most significant first after shifting by iOffset. Example: (0b1101, 1, 3)
    /// gives "110". Lengths above 64 are capped at 64.
    /// </summary>
    public static string ToBinaryString(ulong uVal, int iOffset, int iLength)
	{
		string sRet = "";
		uVal >>= iOffset;
		for (int i=Math.Min(iLength, 64)-1; i>=0; i--)
		{
			if (((long)uVal &(1L<<i)) == (1L<<i))
				sRet += "1";
			else
				sRet += "0";
        }
		return sRet;
	}

	/// <summary>
	/// Returns null unless the input is non-empty and its length is a multiple of 4. Digits are
	/// lower-case, so "11110000" gives "0xf0". A 4-character group containing any other character
	/// adds nothing.
	/// </summary>
	public static string BinaryToHex(string uVal, bool bPrefix=true)
	{
		if (string.IsNullOrEmpty(uVal) || (uVal.Length%4)!=0)
			return null;
		string sRet = "";
		if (bPrefix)
			sRet += "0x";
		for (int i=0; i<=uVal.Length-4; i+=4)
		{
			switch ( uVal.Substring(i, 4) )
			{
				case "0000": // 0
					sRet += "0";
					break;
				case "0001": // 1
					sRet += "1";
					break;
				case "0010": // 2
					sRet += "2";
					break;
				case "0011": // 3
					sRet += "3";
					break;
				case "0100": // 4
					sRet += "4";
					break;
				case "0101": // 5
					sRet += "5";
					break;
				case "0110": // 6
					sRet += "6";
					break;
				case "0111": // 7
					sRet += "7";
					break;
				case "1000": // 8
					sRet += "8";
					break;
				case "1001": // 9
					sRet += "9";
					break;
				case "1010": // a
					sRet += "a";
					break;
				case "1011": // b
					sRet += "b";
					break;
				case "1100": // c
					sRet += "c";
					break;
				case "1101": // d
					sRet += "d";
					break;
				case "1110": // e
					sRet += "e";
					break;
				case "1111": // f
					sRet += "f";
					break;
			}
		}
		return sRet;
	}

	/// <summary>
	/// Reads most significant bit first, and any character other than '1' counts as a zero bit, so
	/// "101" gives 5. Past 64 characters, only the last 64 bits remain.
	/// </summary>
	public static ulong BinaryToUInt64(string sBits)
	{
		if (String.IsNullOrEmpty(sBits))
			return 0;

		ulong uRet = 0;
		for (int i = 0; i < sBits.Length; i++)
		{
			uRet <<= 1;
			if (sBits[i] == '1')
                uRet |= 1;
        }
		return uRet;
	}

    public static string StripHexPrefix(string s)
    {
        if (String.IsNullOrEmpty(s))
            return s;
        if (s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            return s.Substring(2);
        return s;
	}

    /// <summary>
    /// The prefix is stripped case-insensitively. ulong.Parse throws on invalid digits or on values
    /// too large for 64 bits.
    /// </summary>
    public static ulong HexToUInt64(string s)
    {
        s = BitHelper.StripHexPrefix(s);
        return ulong.Parse(s, System.Globalization.NumberStyles.HexNumber);
    }

    /// <summary>
    /// Zero-pads to iLength/4 digits. Example: value 0xAB with length 12 gives "0x0ab".
    /// </summary>
    public static string FormatHex(ulong uValue, int iOffset, int iLength, bool bPrefix=true)
    {
        uValue = BitHelper.ExtractBits(uValue, iOffset, iLength);
        return string.Format((bPrefix ? "0x" : "") + "{0:x"+(iLength/4).ToString()+"}", uValue);
    }

    public static string FormatOctal(ulong uValue, int iOffset, int iLength)
	{
        uValue = BitHelper.ExtractBits(uValue, iOffset, iLength);
		return System.Convert.ToString((long)uValue, 8);
	}

	public static ulong OctalToUInt64(string sVal)
	{
        return System.Convert.ToUInt64(sVal, 8);
    }

    public static string GetBitsAsBinary(string sOrig, int iOffset, int iL)
	{
        ulong uVal = BitHelper.HexToUInt64(sOrig);
		string sVal = BitHelper.ToBinaryString(uVal, iOffset, iL);
		return sVal;
	}

    /// <summary>
    /// The result is written in decimal by ulong.ToString. Example: ("0xF0", "11", 0, 2) gives
    /// 0xF3, returned as "243".
    /// </summary>
    public static string ReplaceBitsInHex(string sOrig, string sNew, int iOffset, int iLength)
    {
        ulong uOrig = BitHelper.HexToUInt64(sOrig);
        ulong uNew = BitHelper.BinaryToUInt64(sNew);

        return BitHelper.ReplaceBitRange(uOrig, uNew, iOffset, iLength).ToString();
    }

	public static ulong ExtractBits(ulong uValue, int iOffset, int iLength)
	{
		ulong uBitMask = LowBitsMask(iLength);
		ulong uResult = 0;
		uResult = (uValue >> iOffset) & uBitMask;
		return uResult;
	}

	/// <summary>
	/// Gives the same result as SetBits, but builds the shifted field mask directly.
	/// </summary>
	public static ulong ReplaceBitRange(ulong uSource, ulong uVal, int iOffset, int iLength)
	{
		ulong uMask = LowBitsMask(iLength) << iOffset;

		// clear bits
		ulong uRet = uSource & (~uMask);

		// set new bits
		uRet |= ((uVal << iOffset) & uMask);
		return uRet;
	}

    public static ulong DecimalToUInt64(string sIn) { 
		return Convert.ToUInt64(sIn);
    }

}
