/*
 * Line-ending choices; PlatformDefault is 0, so it is the enum's default value.
 */
namespace ZalmeZa.Editor.Interfaces
{
	public enum LineEndingMode
	{
		PlatformDefault, CRLF, LF
	}
}
