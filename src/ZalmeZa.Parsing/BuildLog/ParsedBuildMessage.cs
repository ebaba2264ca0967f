/*
 * Severity kinds for a parsed build message; Error is 0.
 */
using Dravidor.ObjectSystem;

namespace ZalmeZa.Parsing.BuildLog
{
	public enum ParsedBuildMessageType { Error, Warning, Note }
}
