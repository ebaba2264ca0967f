namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>Where a clickable annotation link is shown (CodeAnnotationLabel.ModelImpl); the editor sets it on the link
	/// while the link is on screen and clears it (null) when the label goes.</summary>
	public interface ICodeAnnotationPresentationContext
	{
	}
}
