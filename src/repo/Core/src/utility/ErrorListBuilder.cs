/*
 * Parses indented lines into a tree, where a line indented deeper than the line before it becomes
 * that line's child. ParseTree and ReadWordAndChildren share one line index passed by ref, and
 * each recursive call consumes a node's whole subtree. Tokenize splits each line into its leading
 * whitespace and trimmed text, cutting the text at an optional comment character. ReadToSameIndent
 * skips blank lines between nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class TreeParser
{
	/// <summary>
	/// indent is the run of leading spaces and tabs, and actualExpr is the rest, trimmed. When
	/// commentChar is not '\0', the text is cut before its first commentChar; for example "  x # y"
	/// with '#' gives indent "  " and text "x".
	/// </summary>
	static void Tokenize(string expr, char commentChar, out string indent, out string actualExpr)
	{
		if(expr == null)
			expr = "";
		int start;
		for(start = 0; start < expr.Length; start++)
		{
			if(expr[start] != ' ' && expr[start] != '\t')
				break;
		}
		indent = expr.Substring(0, start);
		actualExpr = expr.Substring(start).Trim();
		if(commentChar != 0)
		{
			int comment = actualExpr.IndexOf(commentChar);
			if(comment != -1)
				actualExpr = actualExpr.Substring(0, comment).Trim();
		}
	}

	public struct Node2
	{
		public string Text;
		public int LineIndex;
		public Node2[] Children;
		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Moves i past the current line and past any following null, empty or whitespace-only lines,
	/// and returns false once i runs off the end.
	/// </summary>
	static bool ReadToSameIndent(string[] stringList, ref int i)
	{
		for(i++; i < stringList.Length && string.IsNullOrEmpty(stringList[i]?.Trim()); i++)
			;
		return i < stringList.Length;
	}

	public static Node2[] ParseTree(string[] stringList, char commentChar = default(char))
	{
		var res = new List<Node2>();
		if(stringList == null)
			stringList = new string[0];
		// i is not advanced here, because ReadWordAndChildren leaves it on the next sibling line
		// or past the end.
		for(int i = 0; i < stringList.Length; )
			res.Add(ReadWordAndChildren(stringList, ref i, commentChar));
		return res.ToArray();
	}

	static Node2 ReadWordAndChildren(string[] stringList, ref int i, char commentChar)
	{
		string indent, word;
		Tokenize(stringList[i], commentChar, out indent, out word);
		string currIndent = indent;

		Node2 currentNode = new Node2 { Text = word, LineIndex = i };
		List<Node2> children = null;

		// Indent is compared by length only, so a tab counts the same as a space. For the lines
		// "a", "  b", "  c", "d", this gives node a with children b and c, then returns with i on
		// "d", which ParseTree reads as a sibling of a.
		if(ReadToSameIndent(stringList, ref i))
			do
			{
				Tokenize(stringList[i], commentChar, out indent, out word);
				if(indent.Length > currIndent.Length)
				{
					if(children == null)
						children = new List<Node2>();
					children.Add(ReadWordAndChildren(stringList, ref i, commentChar));
					if(i >= stringList.Length)
						break;
					// Re-reads the line the child stopped on, so the loop can decide whether it is
					// another child or belongs to an ancestor.
					Tokenize(stringList[i], commentChar, out indent, out word);
				}
			} while(indent.Length > currIndent.Length);
		
		// A leaf keeps Children null rather than an empty array.
		currentNode.Children = children?.ToArray();
		return currentNode;
	}
}
