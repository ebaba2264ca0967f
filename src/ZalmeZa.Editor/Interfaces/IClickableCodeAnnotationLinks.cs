/*
 * Contracts for clickable code annotation links: their elements, click handling given key
 * modifiers, and a separate highlight-hiding flag.
 */
using Dravidor.ObjectSystem.Keyboard;

namespace ZalmeZa.Editor.Interfaces
{
	public interface IClickableCodeAnnotationLink
	{
		IUniversalCodeAnnotationElement[] Elements { get; }
		void HandleClick(PortableKeyModifiers modifiers);

		ICodeAnnotationPresentationContext PresentationContext { set; }
	}

	public interface IClickableCodeAnnotationLinkWithHighlightHiding
	{
		bool HideHighlight { get;  }
	}
}
