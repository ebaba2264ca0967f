/*
 * Two annotation elements, one holding text and one a glyph object, each raising a property change
 * whenever its value is set.
 */
using ZalmeZa.Editor.Interfaces;

public class TextAnnotationElement : NotifyingModel, ITextBasedCodeAnnotationElement, IUniversalCodeAnnotationElement
{
	private string text;
	/// <summary>
	/// The constructor goes through the setter, so construction also raises the change
	/// notification.
	/// </summary>
	public TextAnnotationElement(string text)
	{
		Text = text;
	}
	public string Text
	{
		get { return text; }
		set
		{
			text = value;
			RaisePropertyChanged("Text");
		}
	}
}

public class GlyphAnnotationElement : NotifyingModel, IGlyphAnnotationElement, IUniversalCodeAnnotationElement
{
	private object glyph;
	/// <summary>
	/// Same as the text element: assigning through the setter raises the change notification on
	/// construction.
	/// </summary>
	public GlyphAnnotationElement(object glyph)
	{
		Glyph = glyph;
	}
	public object Glyph
	{
		get { return glyph; }
		set
		{
			glyph = value;
			RaisePropertyChanged("Glyph");
		}
	}
}
