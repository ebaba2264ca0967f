using System;
using System.Windows.Media;

//Which window a WindowEventArgs speaks of: the one that became active again after a close (Global) or a newly opened one (Local)
public enum Scope2
{
	/// <summary>
	/// Global is the zero value, so default(Scope2) and an unset field mean the window that became
	/// active again.
	/// </summary>
	Global,
	Local,
}

//Button sets of a message box (see MessageBoxAdapter in src/ESPFetcher/WindowOrderHost.cs)
public enum Month
{
	January,    //OK
	February,   //OK, Cancel
	March,      //Abort, Retry, Ignore
	April,      //Yes, No, Cancel
	May,        //Yes, No
	June,       //Retry, Cancel
}

//A filter that lets a combo box show only matching items
public interface IFocusable
{
	event EventHandler FilterChanged;
	bool IsEmpty { get; }
	bool Matches(object item);
	void Clear();
}

//Brush of an integer-valued key (an enum value) in a color set
public interface IBrushProvider
{
	Brush GetBrush(int value);
	/// <summary>
	/// Default implementation: implementers write only GetBrush, and ColorByValue returns the same
	/// brush unless a type overrides it.
	/// </summary>
	Brush ColorByValue(int value) => GetBrush(value);
}

//Loads an icon from a path given in a presentation rule
public interface IImageProvider
{
	ImageSource GetImage(string path);
}

//Color of a token kind; Generation changes when the colors change
public interface ITokenColorSource
{
	/// <summary>
	/// Callers can keep colors they fetched and ask again only when Generation differs from the
	/// value they last read.
	/// </summary>
	int Generation { get; }
	Color? GetTokenColor(object token);
}

//An editable color in a theme color set
public interface IThemeColorItem
{
	Color Value { get; set; }
	Brush Brush { get; }
}

//Writes colors of enum values into a color set
public interface IEnumValueSink<T> where T : Enum
{
	void SetColor(T value, Color color);
}

//Element that rebuilds its look after new theme resources were merged
public interface IRefreshable
{
	void Refresh();
}

//Marker of an entry shown in a theme/settings editor
public interface IComponentModel : IValueEntry
{
}

//Throttled action: Step() asks for a run, Interval is the minimum interval between runs
public interface IStepper
{
	int Interval { get; set; }
	void Step(bool force = false);
}

//Thrown by work that was stopped on purpose; reported like OperationCanceledException (not as an error)
public class AbortedOperationException : Exception
{
	public AbortedOperationException()
		: base("The operation was aborted")
	{
	}

	/// <summary>
	/// Keeps the type, so a stop with its own text is still told apart from a failure.
	/// </summary>
	public AbortedOperationException(string message)
		: base(message)
	{
	}
}

//State that AdvancedFocusManager keeps on an element (auto focus, focus receiver or initiator); disposed when replaced
public interface IFocusingContext : IDisposable
{
}

//Highlight style of a filterable tree node's name: On = show the parts that match the filter
public enum Mode
{
	/// <summary>
	/// Off is the zero value, so a node without a set style shows no match highlight.
	/// </summary>
	Off,
	On,
}

//Model of a completion popup: the editor forwards caret moves, typed characters and the up/down keys
//(KeyCode.None = up, KeyCode.Enter = down) to it while the popup (Control) is open.
public interface ICompletionPopupModel : IDisposable
{
	object Control { get; }
	event Action CloseRequested;
	void OnCaretMoved(ZalmeZa.Editor.Coordinates.SourceCoordinates caretPosition);
	WhitespaceInfo OnCharacterIntercepted(char ch);
	bool OnCompletionKeyIntercepted(KeyCode keyCode);
	void RefilterCollection();
}

//Declared only in signatures so far (IPartResolver, IItemProvider)
public class NamePair
{
}

public class Binding2
{
}

public class ItemEntry
{
}
