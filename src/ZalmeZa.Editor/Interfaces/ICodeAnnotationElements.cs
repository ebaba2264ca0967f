/*
 * Two annotation element kinds extend IUniversalCodeAnnotationElement: one carries a glyph object,
 * the other carries text.
 */
namespace ZalmeZa.Editor.Interfaces
{
	public interface IGlyphAnnotationElement : IUniversalCodeAnnotationElement
	{
		object Glyph { get; }
	}

	public interface ITextBasedCodeAnnotationElement : IUniversalCodeAnnotationElement
	{
		string Text { get; }
	}
}
