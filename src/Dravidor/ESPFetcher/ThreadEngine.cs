/*
 * Runs GUI-related work on background threads and sends results back through a dispatch context.
 * WorkDispatcher keeps one current task plus a list of deferred tasks, cancels or discards the
 * current task as new submissions arrive, and hands completions to the context. ThrottledAction
 * caps how often an update runs per interval and uses a context timer to deliver one catch-up
 * call. DispatchContext posts and invokes work on its context, runs keyed background queues that
 * serialize actions sharing a key, and hosts tasks that each run a function on their own thread.
 * SynchronousContext runs everything inline, and OnDemandWorker and SemaphoreWorker are
 * single-thread queues.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using MeldeTia.Tools;
using MeldeTia.Tasks;

public class WorkDispatcher
{
	/// <summary>
	/// The item the worker thread runs next, or is running now; null means the dispatcher is idle,
	/// and Submit starts a thread only then.
	/// </summary>
	private WorkItem CurrentItem;
	private readonly DispatchContext Queue;
	private readonly Action<Exception> ErrorCallback;
	private object lockObject = new object();
	/// <summary>
	/// Items submitted with Enqueue; they are run in batches by RunDeferredActivations and never
	/// replace CurrentItem.
	/// </summary>
	private List<WorkItem> DeferredItems = new List<WorkItem>();

	public WorkDispatcher(DispatchContext Queue, Action<Exception> ErrorCallback)
	{
		this.Queue = Queue;
		this.ErrorCallback = ErrorCallback;
	}

	/// <summary>
	/// Only flags the item as cancelled; the running task must poll it, and ThreadProc still
	/// disposes its work once it returns.
	/// </summary>
	public void CancelCurrent()
	{
		lock (lockObject)
		{
			CurrentItem?.Cancel();
			CurrentItem = null;
		}
	}

	/// <summary>
	/// Returns false only when the dispatcher is busy and mode is Discard, in which case the task
	/// is disposed here and never run.
	/// </summary>
	public bool Submit(IGuiTask task, SubmitMode mode = SubmitMode.Replace)
	{
		lock (lockObject)
		{
			bool busy = CurrentItem != null;
			if (busy && mode == SubmitMode.Discard)
			{
				task?.Dispose();
				return false;
			}

			var item = new WorkItem(this, task, mode == SubmitMode.Enqueue);
			if (mode == SubmitMode.Enqueue)
				DeferredItems.Add(item);
			else
			{
				var previous = CurrentItem;
				if (previous != null)
				{
					previous.Cancel();
					// An item not yet claimed by ThreadProc will never run, so its task is
					// disposed here; a claimed item is disposed by ThreadProc after it returns.
					if (!previous.IsClaimed)
						previous.Work?.Dispose();
				}
				CurrentItem = item;
			}
			// A thread is started only when CurrentItem was null, so a replacement submitted while
			// busy is picked up by the running loop instead.
			if (!busy)
				new Thread(ThreadProc).Start();
		}
		return true;
	}

	/// <summary>
	/// Takes a snapshot and clears the list under the lock, then runs the items outside it, so a
	/// task may submit further work without deadlocking.
	/// </summary>
	private void RunDeferredActivations()
	{
		WorkItem[] all;
		lock (lockObject)
		{
			if (DeferredItems.Count == 0)
				return;

			all = DeferredItems.ToArray();
			DeferredItems.Clear();
		}

		foreach (var i in all)
		{
			try
			{
				i.Execute();
			}
			catch (Exception ex)
			{
				ErrorCallback?.Invoke(ex);
			}
			finally
			{
				// Items needing GUI completion are kept alive here and disposed after
				// CompleteFromGUIThread in the posted delegate below.
				try { if (!(i.Work?.NeedsGUIThreadCompletion ?? false)) i.Work?.Dispose(); }
				catch { }
			}
		}

		var toComplete = all.Where(x => x.Work.NeedsGUIThreadCompletion).ToArray();
		if (toComplete.Length != 0)
			Queue.Dispatch(() =>
			   {
				   foreach (var item in toComplete)
					   using (item.Work) item.Work.CompleteFromGUIThread();
			   }, Phase.None);
	}

	/// <summary>
	/// Each pass claims the current item, drains deferred items, runs the item, then either
	/// finishes or loops when a newer item has replaced it.
	/// </summary>
	private void ThreadProc()
	{
		while (true) //The loop is required since new activation requests need to restart the thread after it is completed
		{
			WorkItem item;
			lock (lockObject)
			{
				item = CurrentItem;
				// Marking the item claimed tells Submit that this thread now owns disposing it.
				if (item != null)
					item.IsClaimed = true;
			}

			RunDeferredActivations();

			try { item?.Execute(); }
			catch (Exception ex) { ErrorCallback?.Invoke(ex); }

			lock (lockObject)
			{
				// CurrentItem differs from item only if Submit replaced it during Execute; then
				// the old work is disposed and the loop runs the new item.
				if (CurrentItem == item || CurrentItem == null)
				{
					CurrentItem = null;
					if (item?.Work.NeedsGUIThreadCompletion ?? false)
						Queue.Dispatch(() => { using (item.Work) item.Work.CompleteFromGUIThread(); }, Phase.None);
					else
						item?.Work.Dispose();

					// The thread exits only with no current item and no deferred items; otherwise
					// it loops to run those still pending.
					if (DeferredItems.Count == 0)
						break;
				}
				else
				{
					item?.Work.Dispose();
					continue;
				}
			}
		}
	}

	/// <summary>
	/// Wraps one task and is passed to it as the receiver, so the task can read
	/// IsCancellationRequested and call Dispatch.
	/// </summary>
	private class WorkItem : IKeyReceiver, IActivatable2
	{
		private readonly WorkDispatcher Owner;
		public readonly IGuiTask Work;
		private readonly bool IsDeferred;

		public WorkItem(WorkDispatcher Owner, IGuiTask Work, bool Deferred)
		{
			this.Owner = Owner;
			this.Work = Work;
			this.IsDeferred = Deferred;
		}

		public bool IsCancellationRequested { get; private set; }

		public bool IsClaimed { get; internal set; }

		public void Cancel() => IsCancellationRequested = true;

		public void Execute() => Work.Run(this);

		/// <summary>
		/// Lets a running non-deferred task drain pending deferred items on its own thread;
		/// deferred items skip this so a batch does not re-enter itself.
		/// </summary>
		public void Dispatch()
		{
			if (!IsDeferred) Owner.RunDeferredActivations();
		}
	}

	public enum SubmitMode : int
	{
		Replace = 0,
		Discard = 1,
		Enqueue = 2,
	}

	public delegate void ItemCallback(IGuiTask task, IKeyReceiver receiver);
}

/// <summary>
/// Forwards at most maxCalls updates per Interval to the context, and fires one delayed update if
/// calls were suppressed since the last timer tick.
/// </summary>
public class ThrottledAction : IStepper
{
	private readonly int maxCalls;
	private readonly Action updateAction;
	private readonly DispatchContext context;
	private IServiceHost timer;
	private int lastSuppressedCount;
	private RateLimiter limiter = new RateLimiter();

	public ThrottledAction(DispatchContext context, int interval, int maxCalls, Action updateAction)
	{
		this.context = context;
		Interval = interval;
		this.maxCalls = maxCalls;
		this.updateAction = updateAction ?? throw new ArgumentNullException("updateAction");
	}

	public int Interval { get; set; }

	public void Step(bool force = false)
	{
		bool restart = false;
		// The limiter is locked because Step may be called from several threads, while OnTimer
		// reads SuppressedCount.
		lock (limiter)
		{
			if (!limiter.TryAcquire(Interval, maxCalls, out restart))
				return;
		}

		context.Dispatch(() =>
		{
			try
			{
				updateAction();
			}
			catch
			{
			}
			try
			{
				// A restart replaces any pending timer, so only the most recent window schedules a
				// catch-up call.
				if (restart)
				{
					timer?.Stop();
					timer = context.CreateTimer(Interval, OnTimer, true);
				}
			}
			catch
			{
			}
		}, Phase.None);
	}

	/// <summary>
	/// Runs one catch-up update only if SuppressedCount grew since the last tick; otherwise no call
	/// was dropped and nothing is refreshed.
	/// </summary>
	private void OnTimer(object sender, EventArgs e)
	{
		timer?.Stop();
		int suppressed;
		lock (limiter)
		{
			suppressed = limiter.SuppressedCount;
		}
		if (suppressed == lastSuppressedCount)
			return;
		try
		{
			updateAction();
		}
		catch
		{
		}
		lastSuppressedCount = suppressed;
	}

	public class RateLimiter
	{
		private int callCount;
		private int suppressedInWindow;
		private bool throttling;
		private DateTime windowStart = DateTime.MinValue;

		/// <summary>
		/// Example with interval 100 and maxCalls 3: calls 1 and 2 pass, call 3 passes and requests
		/// a timer, call 4 in that window is suppressed. A call 150 ms later opens a window in
		/// throttling mode, passes with a restart, and the rest of that window is suppressed.
		/// </summary>
		public bool TryAcquire(int interval, int maxCalls, out bool restartTimer)
		{
			restartTimer = false;
			double elapsed = (DateTime.Now - windowStart).TotalMilliseconds;
			if (elapsed >= interval)
			{
				windowStart = DateTime.Now;
				// Throttling continues only if the previous window dropped calls and followed it
				// without a gap of a full extra interval.
				throttling = suppressedInWindow > 0 && elapsed < interval * 2;
				suppressedInWindow = callCount = 0;
				if (throttling)
					restartTimer = true;
			}
			callCount++;
			if (throttling && !restartTimer)
			{
				suppressedInWindow++;
				SuppressedCount++;
				return false;
			}
			if (callCount == maxCalls)
				restartTimer = true;
			else if (callCount > maxCalls)
			{
				suppressedInWindow++;
				SuppressedCount++;
				return false;
			}
			return true;
		}

		public int SuppressedCount { get; private set; }
	}
}

public abstract class DispatchContext
{
	private static Dictionary<object, KeyedQueue> KeyedQueues = new Dictionary<object, KeyedQueue>();

	public abstract bool IsSynchronous { get; }
	protected abstract object InvokeOnContext(Func<object> function);
	protected abstract void PostCore(Action action, Phase phase);
	public abstract IServiceHost CreateTimer(double interval, EventHandler handler, bool start);

	public ILogger ErrorSink { get; set; }

	/// <summary>
	/// Runs inline only on a synchronous context with the First phase flag; otherwise it posts via
	/// PostCore. Either way exceptions are logged, not thrown.
	/// </summary>
	public void Dispatch(Action action, Phase phase = Phase.None)
	{
		if (IsSynchronous && (phase & Phase.First) != 0)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ErrorSink?.LogException(ex, "uncaught exception from invoked delegate", Availability.None);
			}
		}
		else
		{
			PostCore(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					ErrorSink?.LogException(ex, "uncaught exception from invoked delegate", Availability.None);
				}
			}, phase);
		}
	}

	/// <summary>
	/// On a synchronous context with rethrow set, the when filter lets the exception escape
	/// unlogged; on other contexts it is always caught on the context, returned as fallback, then
	/// logged and passed to errorHandler.
	/// </summary>
	public T1 InvokeCapturing<T1>(Func<T1> function, Action<Exception> errorHandler = null, T1 fallback = default(T1), bool rethrow = false)
	{
		Exception exception = null;
		T1 result;
		if (IsSynchronous)
		{
			try
			{
				result = function();
			}
			catch (Exception ex) when (!rethrow)
			{
				exception = ex;
				result = fallback;
			}
		}
		else
		{
			result = (T1)InvokeOnContext(() =>
			{
				try
				{
					return function();
				}
				catch (Exception ex)
				{
					exception = ex;
					return fallback;
				}
			});
		}
		if (exception != null)
		{
			ErrorSink?.LogException(exception, "invoked operation raised an exception", Availability.None);
			errorHandler?.Invoke(exception);
		}
		return result;
	}

	public T1 InvokeAndRethrow<T1>(Func<T1> function)
	{
		// The handler rethrows cancellation types as they are and wraps all others in
		// TargetInvocationException.
		return InvokeCapturing(function, ex =>
		{
			if (ex is AbortedOperationException || ex is OperationCanceledException)
				throw ex;
			throw new TargetInvocationException(ex);
		}, default(T1), true);
	}

	public void InvokeAndRethrow(Action action)
	{
		InvokeAndRethrow<int>(() =>
		{
			action();
			return 0;
		});
	}

	/// <summary>
	/// With a key, an action arriving while a runner for that key exists is queued behind it, so
	/// actions sharing a key run one at a time in order. The dictionary is static, so this holds
	/// across every context instance.
	/// </summary>
	public void QueueBackground(Action work, Action<Exception> errorCallback = null, object key = null)
	{
		if (key != null)
		{
			lock (KeyedQueues)
			{
				KeyedQueue queue;
				if (KeyedQueues.TryGetValue(key, out queue))
				{
					queue.actions.Enqueue(work);
					return;
				}
				// An empty queue marks the key as busy before the runner starts, so later calls
				// with the key only enqueue.
				KeyedQueues[key] = new KeyedQueue();
			}
		}

		ThreadStart threadStart = () => RunQueue(work, errorCallback, key);
		try
		{
			ThreadPool.QueueUserWorkItem(state => threadStart());
		}
		catch
		{
			// If queuing to the thread pool throws, a dedicated thread runs the same work.
			new Thread(threadStart).Start();
		}
	}

	/// <summary>
	/// Runs work, then for a keyed call keeps taking queued actions; the key is removed under the
	/// same lock that QueueBackground uses, so each action is run by an existing runner or starts a
	/// new one.
	/// </summary>
	private void RunQueue(Action work, Action<Exception> errorCallback, object key)
	{
		Action action = work;
		while (true)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				if (errorCallback != null)
				{
					try
					{
						// Exceptions from the error callback itself are swallowed so the queue
						// keeps draining.
						errorCallback(ex);
					}
					catch
					{
					}
				}
				else
					ErrorSink?.LogException(ex, "unhandled exception in background thread", Availability.None);
			}

			if (key == null)
				break;

			lock (KeyedQueues)
			{
				KeyedQueue queue = DataExtensions.GetOrDefault(KeyedQueues, key);
				if (queue == null)
					break;
				if (queue.actions.Count > 0)
				{
					action = queue.actions.Dequeue();
					continue;
				}
				KeyedQueues.Remove(key);
			}
			break;
		}
	}

	public virtual void OnIdle()
	{
	}

	public IStepper CreateThrottle(int interval, int maxCalls, Action action)
	{
		return new ThrottledAction(this, interval, maxCalls, action);
	}

	public IRunningTask RunBackgroundTaskWithInvokedCompleter<T1>(Func<ICommandHost, T1> function, CompletionCallback<T1> completion, StatusReport status = null)
	{
		var task = new FunctionTask<T1>(this, function, completion);
		// A supplied status is set as the initial StatusMessage before the thread starts.
		if (status != null)
			task.Execute(status);
		task.Start();
		return task;
	}

	public IRunningTask RunBackgroundTask(Action<ICommandHost> action, StatusReport status = null)
	{
		return RunBackgroundTaskWithInvokedCompleter<object>(host =>
		{
			action(host);
			return null;
		}, (CompletionCallback<object>)null, status);
	}

	public IRunningTask RunBackgroundTaskWithInvokedCompleter<T1>(Func<ICommandHost, T1> function, Action<T1> successHandler, Action<Exception> failureHandler)
	{
		// Adapts separate handlers to one completion: an error goes to failureHandler, and an
		// exception from successHandler is also routed there.
		var task = new FunctionTask<T1>(this, function, (host, result, error) =>
		{
			if (error != null)
			{
				failureHandler?.Invoke(error);
				return;
			}
			try
			{
				successHandler?.Invoke(result);
			}
			catch (Exception ex)
			{
				failureHandler?.Invoke(ex);
			}
		});
		task.Start();
		return task;
	}

	public IRunningTaskView2<T1> StartAsyncTask<T1>(Func<IRecord, T1> function, StagedTask progress)
	{
		var task = new ObservableResultTask<T1>(this, function, progress);
		task.Start();
		return task;
	}

	private class KeyedQueue
	{
		public Queue<Action> actions = new Queue<Action>();
	}

	public abstract class BackgroundTask : NotifyingModel, IRunningTask, INotifyPropertyChanged, ICommandHost, IScopeProvider, IActivatable2
	{
		private StatusReport statusMessage;
		private readonly DispatchContext context;
		private ShutdownNotifier shutdownNotifier = new ShutdownNotifier();

		protected abstract void ExecuteCore();

		protected BackgroundTask(DispatchContext context)
		{
			this.context = context;
		}

		public StatusReport StatusMessage
		{
			get => statusMessage;
			private set
			{
				statusMessage = value;
				OnStatusChanged(value);
			}
		}

		protected virtual void OnStatusChanged(StatusReport status)
		{
			RaisePropertyChanged("StatusMessage");
		}

		public bool IsCancellationRequested => shutdownNotifier.IsCancellationRequested;

		public bool IsRunning => WorkerThread?.IsAlive ?? false;

		public Thread WorkerThread { get; private set; }

		public DispatchContext Commands => context;

		public void Cancel()
		{
			shutdownNotifier.Shutdown();
		}

		public bool TryWait(int timeout)
		{
			return WorkerThread?.Join(timeout) ?? false;
		}

		public void Execute(StatusReport status)
		{
			StatusMessage = status;
		}

		public IDisposable BeginScope(Action action, bool flag = false)
		{
			return shutdownNotifier.BeginScope(action, flag);
		}

		public void SetFailure(Exception ex)
		{
			StatusMessage = new StatusReport(ex);
		}

		/// <summary>
		/// A task can run only once; a second Start throws.
		/// </summary>
		public void Start()
		{
			if (WorkerThread != null)
				throw new Exception("The task has already been started");
			var thread = new Thread(ThreadBody);
			WorkerThread = thread;
			thread.Start();
		}

		protected void PostToContext(Action action)
		{
			Commands.Dispatch(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					OnFailed(ex);
				}
			}, Phase.None);
		}

		protected virtual void OnFailed(Exception ex)
		{
			SetFailure(ex);
		}

		/// <summary>
		/// ExecuteCore runs on the worker thread; its failure is posted so OnFailed always runs on
		/// the context.
		/// </summary>
		private void ThreadBody()
		{
			try
			{
				ExecuteCore();
			}
			catch (Exception ex)
			{
				Commands.Dispatch(() => OnFailed(ex), Phase.None);
			}
		}
	}

	private class FunctionTask<T1> : BackgroundTask
	{
		private Func<ICommandHost, T1> function;
		private CompletionCallback<T1> completion;

		public FunctionTask(DispatchContext context, Func<ICommandHost, T1> function, CompletionCallback<T1> completion) : base(context)
		{
			this.function = function;
			this.completion = completion;
		}

		protected override void ExecuteCore()
		{
			T1 result = function(this);
			if (completion != null)
			{
				Commands.Dispatch(() =>
				{
					try
					{
						completion(this, result, null);
					}
					catch (Exception ex)
					{
						// SetFailure, not OnFailed, is used here, so a failing completion is not
						// invoked again with its own error.
						SetFailure(ex);
					}
				}, Phase.None);
			}
		}

		protected override void OnFailed(Exception ex)
		{
			base.OnFailed(ex);
			// Completion receives the default value and the error, letting callers tell failure
			// from success by the error argument.
			completion?.Invoke(this, default(T1), ex);
		}
	}

	private class ObservableResultTask<T1> : BackgroundTask, IRecord, ICommandHost, IScopeProvider, IActivatable2, IRunningTaskView2<T1>, IRunningTaskView, IRunningTask, INotifyPropertyChanged
	{
		private Func<IRecord, T1> function;
		private readonly StagedTask progress;
		/// <summary>
		/// Null until the task finishes; set on the context by either ExecuteCore's posted delegate
		/// or OnFailed.
		/// </summary>
		private Outcome<T1>? outcome;

		public event EventHandler Completed;

		public StagedTask Progress => progress;

		public ObservableResultTask(DispatchContext context, Func<IRecord, T1> function, StagedTask progress) : base(context)
		{
			this.function = function;
			progress.StartThrottle(this, context);
			this.progress = progress;
		}

		protected override void ExecuteCore()
		{
			T1 value = function(this);
			Commands.Dispatch(() =>
			{
				Progress.Finish(null);
				outcome = new Outcome<T1>(value, null, false);
				Completed?.Invoke(this, EventArgs.Empty);
			}, Phase.None);
		}

		protected override void OnFailed(Exception ex)
		{
			base.OnFailed(ex);
			Progress.Finish(ex);
			outcome = new Outcome<T1>(default(T1), ex, false);
			Completed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Once progress has a review message, the stored outcome is rebuilt with its CancelOnError
		/// flag set, at most once.
		/// </summary>
		public Outcome<T1>? Result()
		{
			if (Progress.ReviewMessage != null)
			{
				if (outcome.HasValue && !outcome.Value.CancelOnError)
					outcome = new Outcome<T1>(outcome.Value.Value, outcome.Value.Error, true);
			}
			return outcome;
		}

		public bool HasOutcome()
		{
			return outcome.HasValue;
		}
	}

	public delegate void CompletionCallback<T1>(ICommandHost host, T1 result, Exception error);
}

/// <summary>
/// Both Dispatch paths run inline here, and CreateTimer returns null, so ThrottledAction gets no
/// catch-up timer on this context.
/// </summary>
public class SynchronousContext : DispatchContext
{
	public SynchronousContext(ILogger logger)
	{
		ErrorSink = logger;
	}

	public override bool IsSynchronous => true;

	protected override void PostCore(Action action, Phase phase)
	{
		action();
	}

	protected override object InvokeOnContext(Func<object> function)
	{
		return function();
	}

	public override IServiceHost CreateTimer(double interval, EventHandler handler, bool start)
	{
		return null;
	}
}

public class StatusTracker : NotifyingModel
{
	private readonly DispatchContext context;
	private IRunningTask currentTask;

	public StatusTracker(DispatchContext context)
	{
		this.context = context;
	}

	public StatusReport Status => currentTask?.StatusMessage;

	public bool IsBusy => currentTask?.IsRunning ?? false;

	public void CancelTask()
	{
		currentTask?.Cancel();
	}

	/// <summary>
	/// Cancels any earlier task before starting the new one; after the action returns,
	/// Execute(null) clears the status message.
	/// </summary>
	public void Run(Action<ICommandHost> action, StatusReport status = null)
	{
		currentTask?.Cancel();
		currentTask = context.RunBackgroundTask(host =>
		{
			action(host);
			host?.Execute(null);
		}, status);
		// Task status changes are re-raised as Status so bindings on this tracker refresh.
		currentTask.PropertyChanged += OnTaskPropertyChanged;
		RaisePropertyChanged("Status");
	}

	private void OnTaskPropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == "StatusMessage")
			RaisePropertyChanged("Status");
	}

	public bool WaitFor(int timeout)
	{
		return currentTask?.TryWait(timeout) ?? false;
	}
}

/// <summary>
/// Runs queued items on one thread started only when work arrives; the thread exits when the queue
/// empties and a later Enqueue starts a new one.
/// </summary>
public class OnDemandWorker : IDisposable
{
	private Thread workerThread;
	private bool shuttingDown;
	protected Queue<ThreadStart> workItems = new Queue<ThreadStart>();
	protected object queueLock = new object();

	protected virtual void DrainQueue()
	{
		while (true)
		{
			ThreadStart item;
			lock (queueLock)
			{
				// Clearing workerThread under the same lock Enqueue checks ensures an item added
				// now either meets a live thread or starts a new one.
				if (workItems.Count == 0 || shuttingDown)
				{
					workerThread = null;
					break;
				}
				item = workItems.Dequeue();
			}
			// Exceptions from items are swallowed so one failing item does not stop the rest.
			try { item?.Invoke(); }
			catch { }
		}
	}

	public void Enqueue(ThreadStart workItem)
	{
		if (workItem == null)
			throw new ArgumentException(nameof(workItem));
		lock (queueLock)
		{
			if (shuttingDown)
				throw new InvalidOperationException("The on-demand worker thread object is being shut down");
			workItems.Enqueue(workItem);
			if (workerThread == null)
			{
				workerThread = new Thread(DrainQueue);
				workerThread.Start();
			}
		}
	}

	/// <summary>
	/// After this call items still queued are not run, and Enqueue throws.
	/// </summary>
	public void Shutdown(int timeout = 500)
	{
		Thread thread;
		lock (queueLock)
		{
			shuttingDown = true;
			thread = workerThread;
		}
		thread?.Join(timeout);	// Thread.Abort throws on .NET 5+: the worker stops after its current item (shuttingDown)
	}

	public void AbortWorker()
	{
		lock (queueLock)
		{
			// Does not set shuttingDown, so Enqueue still works afterwards.
			workItems.Clear();	// Thread.Abort throws on .NET 5+: the worker stops after its current item
		}
	}

	public void Dispose()
	{
		Shutdown(500);
	}
}

/// <summary>
/// Runs items on one thread started in the constructor; the semaphore counts queued entries, so
/// each WaitOne is matched by an entry to dequeue.
/// </summary>
public class SemaphoreWorker : IDisposable
{
	private Thread workerThread;
	protected Queue<ThreadStart> workItems = new Queue<ThreadStart>();
	protected object queueLock = new object();
	protected Semaphore signal = new Semaphore(0, int.MaxValue);

	public SemaphoreWorker()
	{
		workerThread = new Thread(ProcessQueue);
		workerThread.Start();
	}

	protected virtual void ProcessQueue()
	{
		while (true)
		{
			signal.WaitOne();
			ThreadStart item;
			lock (queueLock)
			{
				item = workItems.Dequeue();
			}
			// A null entry is the stop signal queued by SignalStop; items queued before it still
			// run first.
			if (item == null)
				break;
			try
			{
				item();
			}
			catch (Exception ex)
			{
				ErrorOccurred?.Invoke(ex);
			}
		}
	}

	public event Action<Exception> ErrorOccurred;

	public void Enqueue(ThreadStart workItem)
	{
		// Null is rejected because it is reserved as the stop signal.
		if (workItem == null)
			throw new InvalidOperationException();
		lock (queueLock)
		{
			workItems.Enqueue(workItem);
		}
		signal.Release();
	}

	public void SignalStop()
	{
		lock (queueLock)
		{
			workItems.Enqueue(null);
		}
		signal.Release();
	}

	/// <summary>
	/// The nested lock in SignalStop is taken again by the same thread, which Monitor allows; after
	/// the clear the stop signal is the only entry left.
	/// </summary>
	public void AbortWorker()
	{
		lock (queueLock)
		{
			workItems.Clear();	// Thread.Abort throws on .NET 5+: the worker stops after its current item
			SignalStop();
		}
	}

	public void Dispose()
	{
		SignalStop();
	}
}
