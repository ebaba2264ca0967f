/*
 * Checks that work given to a SynchronousContext runs immediately, and that its failures are
 * swallowed, sent to a callback with a fallback value, or rethrown. It also checks how a throttle
 * limits calls and how background jobs sharing a key are ordered. The WorkDispatcher test checks
 * that a task needing GUI-thread completion is completed before it is disposed, and the last two
 * tests check the text StatusReport builds from an exception chain. Each test creates its own
 * context, so no state carries between tests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

//Compiled once Dravidor/ESPFetcher/ThreadEngine.cs and ESPFetcher/_Contingents/MeldeTia/Errors.cs are in the build (see Tests.csproj)
public class GuiFoundationDispatchTests
{
	[Fact]
	public void SynchronousContextRunsWorkAtOnceAndCapturesErrors()
	{
		var context = new SynchronousContext(null);
		int runs = 0;
		context.Dispatch(() => runs++);
		// This test fails if Dispatch lets the exception out, so it also proves the throwing
		// delegate does not change runs.
		context.Dispatch(() => throw new InvalidOperationException("ignored"));
		Assert.Equal(1, runs);

		Assert.Equal(42, context.InvokeCapturing(() => 42));
		Exception reported = null;
		// The third argument is returned when the delegate throws, and the exception reaches the
		// callback instead of the caller.
		Assert.Equal(-1, context.InvokeCapturing<int>(() => throw new FormatException("bad"), ex => reported = ex, -1));
		Assert.IsType<FormatException>(reported);
		Assert.Throws<FormatException>(() => context.InvokeAndRethrow<int>(() => throw new FormatException("bad")));
	}

	[Fact]
	public void ThrottleRunsAtMostMaxCallsPerInterval()
	{
		var context = new SynchronousContext(null);
		int runs = 0;
		// A 60000 ms interval with a limit of 2 means five back-to-back Step calls run the action
		// only twice.
		var throttle = context.CreateThrottle(60000, 2, () => runs++);
		for (int i = 0; i < 5; i++)
			throttle.Step();
		Assert.Equal(2, runs);

		// A zero interval lets the next Step run even though two calls already happened, taking
		// runs to 3.
		throttle.Interval = 0;
		throttle.Step();
		Assert.Equal(3, runs);
	}

	[Fact]
	public void BackgroundWorkWithOneKeyRunsInOrderAndReportsErrors()
	{
		var context = new SynchronousContext(null);
		var order = new List<int>();
		var errors = new List<string>();
		var done = new ManualResetEventSlim();
		object key = new object();
		// The gate holds the first job until all three are queued, so the 1, 2, 3 order comes from
		// the shared key and not from timing.
		var gate = new ManualResetEventSlim();
		context.QueueBackground(() => { gate.Wait(); lock (order) order.Add(1); }, ex => errors.Add(ex.Message), key);
		context.QueueBackground(() => { lock (order) order.Add(2); throw new InvalidOperationException("second"); }, null, key);
		context.QueueBackground(() => { lock (order) order.Add(3); done.Set(); }, null, key);
		gate.Set();
		// A false result here means the third job never ran after the second one threw.
		Assert.True(done.Wait(10000));
		Assert.Equal(new[] { 1, 2, 3 }, order);
		Assert.Equal(new[] { "second" }, errors);    //work queued behind a key reports to the callback of the work that started the queue
	}

	class GuiTask : IGuiTask
	{
		/// <summary>
		/// CompleteFromGUIThread copies Disposed into DisposedBeforeCompletion, so the test can
		/// tell whether Dispose came first.
		/// </summary>
		public bool Disposed, DisposedBeforeCompletion;
		public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
		public bool NeedsGUIThreadCompletion => true;
		public void Run(IKeyReceiver receiver) { }
		public void CompleteFromGUIThread() { DisposedBeforeCompletion = Disposed; Completed.Set(); }
		public void Dispose() => Disposed = true;
	}

	[Fact]
	public void WorkDispatcherCompletesQueuedTasksOnTheGuiThreadBeforeDisposingThem()
	{
		var dispatcher = new WorkDispatcher(new SynchronousContext(null), null);
		var task = new GuiTask();
		dispatcher.Submit(task, WorkDispatcher.SubmitMode.Enqueue);
		Assert.True(task.Completed.Wait(5000));
		Assert.False(task.DisposedBeforeCompletion);
		// Disposal can happen after completion on another thread, so the test polls for up to five
		// seconds.
		SpinWait.SpinUntil(() => task.Disposed, 5000);
		Assert.True(task.Disposed);
	}

	[Fact]
	public void ReportListsOuterAndInnerExceptions()
	{
		Exception caught;
		try
		{
			try
			{
				throw new FormatException("inner problem");
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("outer problem", ex);
			}
		}
		catch (Exception ex)
		{
			caught = ex;
		}

		string report = StatusReport.BuildReport(caught, "Dravidor version: 1.0");
		// Splitting on both line endings keeps the checks independent of the platform newline.
		string[] lines = report.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
		Assert.Equal("Dravidor version: 1.0", lines[0]);
		Assert.Equal("------------------ System.InvalidOperationException ------------------", lines[1]);
		// The inner-exception header ends with a space, and only the exact string matches.
		int inner = Array.IndexOf(lines, "------------------ Inner exception ------------------ ");
		Assert.True(inner > 1);
		Assert.Equal("------------------ System.FormatException ------------------", lines[inner + 1]);
		Assert.Contains("inner problem", report.Substring(report.IndexOf("System.FormatException ---")));
		Assert.Contains("trace=[", report);
		// With a null header, the version line does not appear in the report.
		Assert.DoesNotContain("Dravidor version", StatusReport.BuildReport(caught, null));
	}

	[Fact]
	public void InvocationWrappersAreRemovedFromReportedErrors()
	{
		var inner = new FormatException("x");
		// Both nested TargetInvocationException layers are removed.
		Assert.Same(inner, StatusReport.UnwrapInvocation(new TargetInvocationException(new TargetInvocationException(inner))));
		var empty = new TargetInvocationException(null);
		// A wrapper with no inner exception is returned as it is.
		Assert.Same(empty, StatusReport.UnwrapInvocation(empty));
	}
}
