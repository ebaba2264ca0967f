using System;
using System.Collections.Generic;

public static class TextRangeExtractor
{
	public static string[] ExtractLines(string[] Text, TextRange2 fTextRange, bool AddSpacesToBeginning)
	{
		int countOfLines = Text.Length - 1;
		int iEnd = Math.Min(fTextRange.End.Line, countOfLines);
		List<string> rgsRange = new List<string>();
		for (int iLine = fTextRange.Start.Line; iLine <= iEnd; iLine++)
		{
			string s = iLine <= countOfLines ? Text[iLine] : string.Empty;
			int iFirstCharOffset;
			int iFooCharOffset;
			if (iLine == fTextRange.Start.Line)
			{
				iFirstCharOffset = fTextRange.Start.CharOffset;
				if (iLine == fTextRange.End.Line)  //single-line range
					iFooCharOffset = fTextRange.End.CharOffset;
				else
					iFooCharOffset = s.Length;
			}
			else
			{
				iFirstCharOffset = 0;
				if (iLine == iEnd)
					iFooCharOffset = fTextRange.End.CharOffset;
				else
					iFooCharOffset = s.Length;
			}
			if (iLine == iEnd && (iFooCharOffset == 0 || string.IsNullOrEmpty(s)))
				break;   //do not *really* include the empty last string
			if (iFirstCharOffset > s.Length)
				iFirstCharOffset = s.Length;
			if (iFooCharOffset > s.Length)
				iFooCharOffset = s.Length;

			if (iFirstCharOffset < 0 || iFirstCharOffset > s.Length || iFooCharOffset < iFirstCharOffset)
			{

                throw new Exception("Invalid text range: " + fTextRange.ToString());
            }
            string start = "";
			if (AddSpacesToBeginning && iFirstCharOffset > 0)
				start = new string(' ', iFirstCharOffset);
			rgsRange.Add(start + s.Substring(iFirstCharOffset, iFooCharOffset - iFirstCharOffset));
		}
		return rgsRange.ToArray();
	}
}
