// Pending (H7): copy of ShutdownNotifier (SettingsDocument.cs, out of the build), for ThreadEngine.cs; the lead merges it.
using System.Linq;

public class ShutdownNotifier : IScopeProvider, IActivatable2
{
	private object syncRoot = new object();
	private bool isActive;
	private System.Collections.Generic.HashSet<Subscription> subscriptions = new System.Collections.Generic.HashSet<Subscription>();

	public bool IsActive { get => this.isActive; private set => this.isActive = value; }

	public void Shutdown()
	{
		System.Action[] callbacks;
		lock (syncRoot)
		{
		IsActive = true;
		callbacks = subscriptions.Select(subscription => subscription.Callback).ToArray();
		subscriptions.RemoveWhere(subscription => !subscription.IsOneTime);
		}
		foreach (var callback in callbacks)
		try
		{
		callback?.Invoke();
		}
		catch { }
	}

	public System.IDisposable BeginScope(System.Action callback, bool isOneTime = false)
	{
		lock (syncRoot) if (!IsActive) return new Subscription(this, callback, isOneTime);
		callback?.Invoke();
		return null;
	}

	private class Subscription : System.IDisposable
	{
		private readonly System.Action callback;
		private readonly bool isOneTime;

		private ShutdownNotifier owner;
		public System.Action Callback { get => this.callback; }
		public bool IsOneTime { get => this.isOneTime; }

		public Subscription(ShutdownNotifier owner, System.Action callback, bool isOneTime)
		{
			this.owner = owner; this.callback = callback; this.isOneTime = isOneTime;
			lock (owner.syncRoot)
				owner.subscriptions.Add(this);
		}

		public void Dispose()
		{
			lock (owner.syncRoot)
				owner.subscriptions.Remove(this);
		}
	}
}
