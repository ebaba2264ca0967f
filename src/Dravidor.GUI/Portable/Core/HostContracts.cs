using System;
using MeldeTia.Tasks;

//The application host as the tool windows see it (implemented by AppHost)
public interface IVersionedItem
{
	Version Version { get; }
	DispatchContext Kind { get; }
}

//An element or model that knows the AppHost it lives in (EnumToBrushConverter reads the theme through it)
public interface IHasKind
{
	/// <summary>
	/// Read per element, so an element follows the theme of its own host.
	/// </summary>
	AppHost Host { get; }
}

//A background task with staged progress, as ItemizedProgressWindow shows it
public interface IRunningTaskView : IRunningTask
{
	StagedTask Progress { get; }
	//Raised on the UI thread when the task has finished (successfully or not)
	event EventHandler Completed;
	//True once the task has an outcome
	bool HasOutcome();
}

/// <summary>
/// Adds the typed outcome to the progress view; a window that only shows progress can take the
/// non-generic base.
/// </summary>
public interface IRunningTaskView2<T> : IRunningTaskView
{
	//The outcome, or null while the task runs
	Outcome<T>? Result();
}

//The quick actions of an editor attachment: a source of menu items (ContextMenuBuilder.BuildMenu)
public interface EditorBase : IItemsSource2, IDocumentContext
{
}
