/*
 * Helpers for releasing resources. They cover a COM VARIANT in unmanaged memory, wrappers that
 * turn a set of disposables or an action into one IDisposable, and static helpers that null out a
 * reference before disposing what it held. A holder disposes its value unless Release detaches the
 * value first. Several helpers swap the reference to null with Interlocked.Exchange, so concurrent
 * callers dispose the target at most once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MeldeTia.Tools;

public class VariantBuffer : IDisposable		//Use this class to handle byref variants passed into COM methods. If you use your own structure, C# compiler may complain that it will never assign a value in some cases 
{
	[System.Runtime.InteropServices.DllImport("oleaut32")]
	static extern int VariantInit(IntPtr var);

	[System.Runtime.InteropServices.DllImport("oleaut32")]
	static extern int VariantClear(IntPtr var);

	public IntPtr Pointer;
	public VariantBuffer()
	{
		Pointer = Marshal.AllocCoTaskMem(16); //sizeof VARIANT = 16
		// Initializes the memory to an empty VARIANT before any COM call writes into it.
		VariantInit(Pointer);
	}

	public void Dispose()
	{
		// The exchange lets Dispose run from both an explicit call and the finalizer without
		// freeing twice. VariantClear releases whatever the variant holds before its memory is
		// freed.
		IntPtr var = Interlocked.Exchange(ref Pointer, IntPtr.Zero);
		if (var != IntPtr.Zero)
		{
			VariantClear(var);
			Marshal.FreeCoTaskMem(var);
			System.GC.SuppressFinalize(this);
		}
	}

	~VariantBuffer()
	{
		Dispose();
	}
}

public class DisposableCollection : IDisposable
{
	IDisposable[] _Disposables;
	public DisposableCollection(IEnumerable<IDisposable> disposables)
	{
		_Disposables = disposables == null ? null : disposables.WhereNotNullArray();
	}
	public void Dispose()
	{
		foreach (var d in _Disposables.EnsureNotNull())
			d?.Dispose();
		// Dropping the array releases the references held by this collection.
		_Disposables = null;
	}
}

public class ActionDisposable : IDisposable
{
	Action _Disposable;
	public ActionDisposable(Action disposable)
	{
		_Disposable = disposable;
	}
	public void Dispose()
	{
		// The action runs at most once, even when Dispose is called repeatedly or concurrently.
		Interlocked.Exchange(ref _Disposable, null)?.Invoke();
	}

	public static void Dispose<T>(ref T d) where T : class, IDisposable
	{
		// The caller's field is cleared first, and any exception from Dispose is swallowed.
		T temp = Interlocked.Exchange(ref d, null);
		try { temp?.Dispose(); }
		catch { }
	}

	public static void DisposeEnumerable<T>(ref T collection) where T : class, System.Collections.IEnumerable
	{
		T temp = Interlocked.Exchange(ref collection, null);
		// Items that are not IDisposable are skipped, and exceptions are not caught here.
		if (temp != null)
			foreach (var x in temp)
				(x as IDisposable)?.Dispose();
	}

	public static void DisposeEach<T>(IEnumerable<T> array) where T : class, IDisposable
	{
		// Leaves the sequence in place, skips null items and lets exceptions propagate.
		foreach (var x in array)
			x?.Dispose();
	}

	public static void DisposeArray<T>(ref T[] array) where T : class, IDisposable
	{
		T[] temp = Interlocked.Exchange(ref array, null);
		if (temp != null)
			foreach (var x in temp)
			{
				// An exception from one item is swallowed, so the remaining items are still
				// disposed.
				try
				{
					if (x != null)
						x.Dispose();
				}
				catch { };
			}
	}

	public static void DisposeArrayItems<T>(T[] disposables) where T : class, IDisposable
	{
		// The ref refers to the local parameter, so the caller's array reference is left as it
		// was.
		DisposeArray(ref disposables);
	}
}

public class Releasable
{
	public static ReleasableHolder<T> Hold<T>(T wrapee) where T : IDisposable
	{
		// A null input gives a null holder, and a using statement accepts that.
		if (wrapee == null)
			return null;
		return new ReleasableHolder<T>(wrapee);
	}

	public class ReleasableHolder<T> : IDisposable where T : IDisposable
	{
		private T m_wrapee;
		public T Value { get { return m_wrapee; } private set { m_wrapee = value; } }
		public ReleasableHolder(T wrapee)
		{
			Value = wrapee;
		}

		public void Dispose()
		{
			// Value is not cleared here. After Release, Value is default, so nothing is disposed.
			var wrapee = Value;
			if (wrapee == null)
				return;
			wrapee.Dispose();
		}

		/// <summary>
		/// Detach a disposable that should not be disposed by the wrapper from the wrapper.
		/// </summary>
		/// <returns> The detached disposable.</returns>
		public T Release()
		{
			var wrapee = Value;
			Value = default(T);
			return wrapee;
		}
	};
}
