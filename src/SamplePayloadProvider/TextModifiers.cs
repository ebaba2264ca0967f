/*
 * Holds the blocks built by PageCache.GetSegments: each LineBlock joins wrapped buffer lines
 * starting at StartIndex into one text, and GetTexts returns every joined text, or null when
 * Blocks is null.
 */
using System.Linq;

public struct LineBlocks
{
	public readonly LineBlock[] Blocks;

	public LineBlocks(LineBlock[] blocks)
	{
		Blocks = blocks;
	}

	public bool HasBlocks => Blocks != null;

	public string[] GetTexts()
	{
		if (Blocks == null)
			return null;
		return Blocks.Select(l => l.Text).ToArray();
	}
	[ReservedMarker]
	public struct LineBlock
	{
		public readonly int StartIndex;
		public readonly string[] Lines;
		public LineBlock(int startIndex, string[] lines)
		{
			StartIndex = startIndex;
			Lines = lines;
		}
		public string Text => string.Join("", Lines);
		public override string ToString() => Text;
		public TextPosition2 GetCoordinate(int position)
		{
			int line = StartIndex;
			for (int b = 0; b < Lines.Length; b++)
			{
				int len = Lines[b].Length;
				if (position < len)
					break;
				line++;
				position -= len;
			}
			return new TextPosition2(position, line);
		}
	}
}
