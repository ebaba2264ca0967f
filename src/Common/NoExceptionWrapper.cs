using System;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Concurrent;

public class ScopeCounter
{
	private int _access;

	public override string ToString()
	{
		return $"{_access}";
	}
	public ScopeToken AcquireScope() => new ScopeToken(this);

	public bool IsHeld => _access != 0;

	public class ScopeToken : IDisposable
	{
		private ScopeCounter end;
		public ScopeToken(ScopeCounter end)
		{
			this.end = end;
			IsFirstAcquirer = Interlocked.Increment(ref end._access) == 1;
		}
		public void Dispose()
		{
			Interlocked.Decrement(ref end._access);
		}
		public readonly bool IsFirstAcquirer;
	}
}
