/*
 * Provides string comparers that treat backslash and slash alike or order names by leading
 * underscores, plus a bounded producer/consumer queue. The queue pairs two semaphores: one counts
 * free slots and blocks producers at capacity, the other counts queued items and blocks consumers.
 * A lock guards the inner Queue. Shutdown and CompleteAdding wake waiting threads, and each woken
 * thread releases the semaphore again so the next waiter also sees the change.
 */
using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Compares after turning every backslash into a slash, so "a\b" equals "a/b". GetHashCode
/// normalizes the same way, so hashed lookups agree with Equals.
/// </summary>
public class SlashNormalizingComparer : IComparer<string>, IEqualityComparer<string>
{
	public static readonly SlashNormalizingComparer CultureSensitive =
		new SlashNormalizingComparer(StringComparer.InvariantCulture);

	public static readonly SlashNormalizingComparer CaseInsensitive =
		new SlashNormalizingComparer(StringComparer.InvariantCultureIgnoreCase);
	
	private StringComparer _BaseComparer;

	public SlashNormalizingComparer(StringComparer baseComparer)
	{
		this._BaseComparer = baseComparer;
	}

	public int Compare(string x, string y)
	{
		return this._BaseComparer.Compare(x?.Replace('\\', '/'), y?.Replace('\\', '/'));
	}

	public bool Equals(string x, string y)
	{
		return Compare(x, y) == 0;
	}

	public int GetHashCode(string obj)
	{
		return this._BaseComparer.GetHashCode(obj?.Replace('\\', '/'));
	}
}

/// <summary>
/// Orders strings with more leading underscores first, then by the base comparer. For example,
/// "__x" sorts before "_a", which sorts before "b". A null on either side skips the underscore
/// rule.
/// </summary>
public class UnderscorePrefixComparer : IComparer<string>
{
	private readonly StringComparer _BaseComparer;

	public static readonly UnderscorePrefixComparer
		OrdinalIgnoreCaseInstance =
			new UnderscorePrefixComparer(StringComparer.OrdinalIgnoreCase);

	public UnderscorePrefixComparer(StringComparer baseComparer)
	{
		this._BaseComparer = baseComparer;
	}

	public static int CountLeadingUnderscores(string x)
	{
		if (x == null)
		{
			return 0;
		}
		
		int i = 0;
		while (i < x.Length)
		{
			if (x[i] != '_')
			{
				break;
			}
			checked
			{
				i++;
			}
		}
		return i;
	}

	public int Compare(string x, string y)
	{
		if (x != null && y != null)
		{
			int xUnderscores = CountLeadingUnderscores(x);
			int yUnderscores = CountLeadingUnderscores(y);
			if (xUnderscores != yUnderscores)
			{
				return checked(yUnderscores - xUnderscores);
			}
		}
		return this._BaseComparer.Compare(x, y);
	}
}

public class BoundedBlockingQueue<T> : IDisposable
{
	private Queue<T> pendingItems = new Queue<T>();
	
	private readonly int Size;
	
	private int _ItemCount;
	
	/// <summary>
	/// Counts free slots; it starts at size, so without a Dequeue the Enqueue after size items
	/// blocks.
	/// </summary>
	private Semaphore sizeLimitEnforcementSemaphore;
	
	/// <summary>
	/// Counts items ready for consumers; it starts at zero, so Dequeue waits until something is
	/// added.
	/// </summary>
	private Semaphore pendingItemCountLimiter;
	
	private bool quitPending;

	private bool allConsumersMustBeProcessed;
	
	private bool _IsCompleted;

	public bool IsCompleted
	{
		get { return this._IsCompleted; }
		private set { this._IsCompleted = value; }
	}

	public BoundedBlockingQueue(int size)
	{
		this.Size = size;
		this.sizeLimitEnforcementSemaphore = new Semaphore(size, int.MaxValue);
		this.pendingItemCountLimiter = new Semaphore(0, int.MaxValue);
	}

	public void Enqueue(T obj)
	{
		this.Add(obj, false);
	}

	public void EnqueueIfCapacity(T obj)
	{
		this.Add(obj, true);
	}

	private void Add(T obj, bool nonblocking = false)
	{
		if (nonblocking)
		{
			// The nonblocking path drops obj silently when no slot is free.
			if (!this.sizeLimitEnforcementSemaphore.WaitOne(0)) return;
		}
		else
		{
			this.sizeLimitEnforcementSemaphore.WaitOne();
		}
		
		// After Shutdown, the slot just taken is given back so the next blocked producer also
		// wakes and throws.
		if (this.quitPending)
		{
			this.sizeLimitEnforcementSemaphore.Release();
			throw new QueueShutdownException();
		}
		Queue<T> queue = this.pendingItems;
		Monitor.Enter(queue);
		try
		{
			this.pendingItems.Enqueue(obj);
			this._ItemCount = this.pendingItems.Count;
		}
		finally
		{
			Monitor.Exit(queue);
		}
		this.pendingItemCountLimiter.Release();
	}

	/// <summary>
	/// Returns default(T) on timeout. After CompleteAdding, a consumer finding the queue empty sets
	/// IsCompleted, re-releases the item semaphore for the next consumer and also returns
	/// default(T). IsCompleted tells that case apart from a real item.
	/// </summary>
	public T Dequeue(int msTimeout = int.MaxValue)
	{
		if (msTimeout == int.MaxValue)
		{
			if (!this.pendingItemCountLimiter.WaitOne())
			{
				return default(T);
			}
		}
		else 
		{
			if (!this.pendingItemCountLimiter.WaitOne(msTimeout))
			{
				return default(T);
			}
		}
		// After Shutdown, the wakeup is passed on so every waiting consumer throws in turn.
		if (this.quitPending)
		{
			this.pendingItemCountLimiter.Release();
			throw new QueueShutdownException();
		}
		T result;
		result = default(T);
		Queue<T> queue = this.pendingItems;
		Monitor.Enter(queue);
		try
		{
			if (this.pendingItems.Count > 0)
			{
				result = this.pendingItems.Dequeue();
			}
			else if (this.allConsumersMustBeProcessed)
			{
				this.IsCompleted = true;
				this.pendingItemCountLimiter.Release();
			}
			this._ItemCount = this.pendingItems.Count;
		}
		finally
		{
			Monitor.Exit(queue);
		}
		this.sizeLimitEnforcementSemaphore.Release();
		return result;
	}

	public override string ToString()
	{
		return $"({this._ItemCount}/{this.Size} items queued)";
	}

	public void Dispose()
	{
		this.Shutdown();
		this.sizeLimitEnforcementSemaphore.Close();
		this.pendingItemCountLimiter.Close();
	}

	public void Shutdown()
	{
		this.quitPending = true;
		this.sizeLimitEnforcementSemaphore.Release();
		this.pendingItemCountLimiter.Release();
	}

	/// <summary>
	/// Only sets the flag and wakes one consumer. Add still accepts items, and a consumer woken
	/// while items remain just dequeues one.
	/// </summary>
	public void CompleteAdding()
	{
		try
		{
			this.allConsumersMustBeProcessed = true;
			this.pendingItemCountLimiter.Release();
		}
		catch
		{
		}
	}
}

public class QueueShutdownException : Exception
{
	public QueueShutdownException()
		: base("The queue has been shut down")
	{
	}
}
