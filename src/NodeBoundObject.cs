/*
 * Base objects tied to a document manager: the constructor attaches the object to its manager and
 * Dispose detaches it. Subclasses add property-change notification or a starter taken from the
 * manager's data.
 */
using System;
using System.ComponentModel;

public class NodeBoundObject : DocumentHost, IDisposable
{
	private readonly IDocumentManager _manager;

	public IDocumentRegistry SystematicNode => _manager;

	protected NodeBoundObject(IDocumentManager manager)
	{
		_manager = manager;
		if (manager != null)
			manager.Attach(this);
	}

	public virtual void Dispose()
	{
		_manager?.Detach(this);
	}

	public override string ToString()
	{
		return string.Format("[{0}] {1}", _manager, base.ToString());
	}
}

public class NotifyingNodeObject : NodeBoundObject, INotifyPropertyChanged
{
	protected NotifyingNodeObject(IDocumentManager manager) : base(manager)
	{
	}

	public event PropertyChangedEventHandler PropertyChanged;

	protected virtual void OnPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}

public class LinkedNodeObject : NodeBoundObject
{
	private IStartable _starter;

	protected LinkedNodeObject(IDocumentManager manager) : base(manager)
	{
		// Requires a non-null manager, since its Data is read here to create the starter that
		// Release starts.
		_starter = manager.Data.CreateStarter();
	}

	public void Release()
	{
		_starter?.Start();
	}
}
