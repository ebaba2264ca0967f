/*
 * Counts the holders of a scope that are active at the same time, using Interlocked: each
 * ScopeToken raises the shared count when created and lowers it on Dispose, and IsHeld reports a
 * nonzero count.
 */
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
		private ScopeCounter owner;
		public ScopeToken(ScopeCounter owner)
		{
			this.owner = owner;
			// True only for the token that moved the count from 0 to 1.
			IsFirstAcquirer = Interlocked.Increment(ref owner._access) == 1;
		}
		public void Dispose()
		{
			Interlocked.Decrement(ref owner._access);
		}
		public readonly bool IsFirstAcquirer;
	}
}
