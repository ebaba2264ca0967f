/*
 * Cuts the text covered by a range out of an array of lines and returns one string per covered
 * line. It can optionally pad the first line with spaces so that columns keep their positions.
 * Offsets past a line's end are clamped, so the MaxValue sentinel works as an end of line.
 */
using System;
using System.Collections.Generic;

public static class TextRangeExtractor
{
	public static string[] ExtractLines(string[] Text, TextRange2 fTextRange, bool AddSpacesToBeginning)
	{
		// This is the last valid index; lines past it are never read because iEnd is capped here.
		int countOfLines = Text.Length - 1;
		int iEnd = Math.Min(fTextRange.End.Line, countOfLines);
		List<string> rgsRange = new List<string>();
		for (int iLine = fTextRange.Start.Line; iLine <= iEnd; iLine++)
		{
			string s = iLine <= countOfLines ? Text[iLine] : string.Empty;
			int iFirstCharOffset;
			int iEndCharOffset;
			if (iLine == fTextRange.Start.Line)
			{
				iFirstCharOffset = fTextRange.Start.CharOffset;
				if (iLine == fTextRange.End.Line)  //single-line range
					iEndCharOffset = fTextRange.End.CharOffset;
				else
					iEndCharOffset = s.Length;
			}
			else
			{
				iFirstCharOffset = 0;
				if (iLine == iEnd)
					iEndCharOffset = fTextRange.End.CharOffset;
				else
					iEndCharOffset = s.Length;
			}
			// A range ending at column 0 of a line, or on an empty line, adds no trailing string.
			// Over ["abcd", "ef"], the range (0, 2)-(1, 0) returns only ["cd"].
			if (iLine == iEnd && (iEndCharOffset == 0 || string.IsNullOrEmpty(s)))
				break;   //do not *really* include the empty last string
			if (iFirstCharOffset > s.Length)
				iFirstCharOffset = s.Length;
			if (iEndCharOffset > s.Length)
				iEndCharOffset = s.Length;

			// After clamping, this throws only for a negative start or an end before the start.
			if (iFirstCharOffset < 0 || iFirstCharOffset > s.Length || iEndCharOffset < iFirstCharOffset)
			{

                throw new Exception("Invalid text range: " + fTextRange.ToString());
            }
            string start = "";
			if (AddSpacesToBeginning && iFirstCharOffset > 0)
				start = new string(' ', iFirstCharOffset);
			rgsRange.Add(start + s.Substring(iFirstCharOffset, iEndCharOffset - iFirstCharOffset));
		}
		return rgsRange.ToArray();
	}
}
