using System;
using System.Linq;

public class LineEventArgs : EventArgs
    {
		public TextRange Lines;

		public LineEventArgs(TextRange lines)
        {
			Lines = lines;
		}

		/// <summary>
		/// Whether the bounds are inclusive follows TextRange.Contains.
		/// </summary>
		public bool HasLine(int line)
        {
			return Lines.Contains(line);
		}
	}
