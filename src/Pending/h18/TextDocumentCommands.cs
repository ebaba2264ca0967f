// Pending (H11 brings in src/ZalmeZa.Editor/TextDocumentCommands.cs): the smallest copy of the view commands the
// advanced editor control implements. Delete this file when TextDocumentCommands.cs is in the build.
using Dravidor.ObjectSystem;

namespace ZalmeZa.Editor
{
	public static class TextDocumentCommands
	{
		public interface IDocumentViewCommands : ISystematicCommandTarget
		{
			void ScrollLines(IMessageSender context, int delta);
		}
	}
}
