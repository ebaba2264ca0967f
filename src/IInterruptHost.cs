using System;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Windows.Shell;
using System.Xml.Serialization;

using Microsoft.Win32;

public static class ProcessSignals
 {
	/// <summary>
	/// Rewrites startInfo so the wrapper runs with the original program as its first argument. If
	/// either argument is null, it returns false and changes nothing.
	/// </summary>
	public static bool ApplyBreakWrapper(string wrapperPath, bool background, System.Diagnostics.ProcessStartInfo startInfo)
	 {
		if (wrapperPath == null || startInfo == null)
			return false;

		var command = startInfo.FileName;
		// A program path containing spaces is quoted so the wrapper sees it as one argument.
		if (command.IndexOf(' ') != -1 && !command.StartsWith("\""))
			command = "\"" + command + "\"";

		if (background)
			command = "/b " + command;

		startInfo.Arguments = command + " " + startInfo.Arguments;
		startInfo.FileName = wrapperPath;

		return true;
	}
		
	public static bool SignalBreak(int processId)
    {
        try
        {
            // The named semaphore is opened or created and released once. The name, with the
            // process id, must match the one the receiving side waits on. Any failure returns
            // false.
            var semaphore = new Semaphore(0, int.MaxValue, $"ObraVikAgent_Break_{processId}");
            semaphore.Release();
            semaphore.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }

	public static bool SignalTerminate(int processId)
    {
        try
        {
            var semaphore = new Semaphore(0, int.MaxValue, $"ObraVikAgent_Terminate_{processId}");
            semaphore.Release();
            semaphore.Close();
            return true;
        }
        catch
        {
            return false;
        }
    }

	public enum InterruptWarningKind
 {
        CtrlBreakWarning,
        CtrlCWarning
    }

	private class CtrlCWatcher : IInterruptWatcher
     {
		private bool waiting;
		private DateTime signalTime;
        private IInterruptHost host;
		private ManualResetEvent stopEvent = new ManualResetEvent(false);
		/// <summary>
		/// The loop polls once a second, so the warning comes about 3 to 4 seconds after Start. It
		/// is reported only once, after which the thread exits.
		/// </summary>
		private const int ResponseTimeout = 3000;

		public CtrlCWatcher(IInterruptHost host)
         {
			this.host = host;

            new Thread(WatchLoop).Start();
		}

		private void WatchLoop()
         {
			try
             {
				// The thread ends on Dispose or after reporting. Cancel only stops the warning.
				while (!stopEvent.WaitOne(1000, false))
                 {
                    if (waiting)
                     {
                        if ((DateTime.Now - signalTime).TotalMilliseconds > ResponseTimeout)
                         {
                            host.ReportWarning(InterruptWarningKind.CtrlCWarning, "Warning: a process is not responding to the Ctrl-C event sent by " + host.ProjectName + ".\r\nPlease try switching to Ctrl-Break events in " + host.ProjectName + " project properties.");
                            return;
                        }
					}
                }
			}
             catch
             {
             }
		}

		public void Start()
         {
			waiting = true;
			signalTime = DateTime.Now;
		}

		public void MarkHandled()
         {
		}

		public void Finish()
         {
		}

		public void Cancel()
         {
			waiting = false;;
		}

		public void Dispose()
         {
			stopEvent.Set();
		}
	}

	private class CtrlBreakWatcher : IInterruptWatcher
     {
		DateTime startTime;
		private bool handled;
		IInterruptHost host;
		/// <summary>
		/// If the process ends within 250 ms of Start and MarkHandled was never called, a
		/// Ctrl-Break warning is reported.
		/// </summary>
		const int MinimumLifetime=250;

		public CtrlBreakWatcher(IInterruptHost host)
         {
			this.host = host;
		}

		public void Start()
         {
			startTime = DateTime.Now;
		}

		public void Finish()
        {
			if (!handled)
             {
				if ((DateTime.Now - startTime).TotalMilliseconds < MinimumLifetime)
                     host.ReportWarning(InterruptWarningKind.CtrlBreakWarning, "Warning: a process terminated shortly after " + host.ProjectName + " sent a Ctrl-Break event.\r\nPlease try switching to Ctrl-C events in " + host.ProjectName + " project properties.");
			}
		}

		public void Cancel()
         {
		}

		public void Dispose()
         {
		}

		public void MarkHandled()
         {
			handled = true;
		}
	}
	
	public interface IInterruptWatcher : IDisposable
     {
        void Start();
        void Finish();
        void Cancel();
        void MarkHandled();
    }

	public interface IInterruptHost
     {
        string ProjectName { get; }
        void ReportWarning(InterruptWarningKind kind, string message);
	}

	/// <summary>
	/// The Ctrl-C watcher starts a thread in its constructor, so it must be disposed to stop that
	/// thread.
	/// </summary>
	public static IInterruptWatcher CreateInterruptWatcher(bool useCtrlBreak, IInterruptHost host)
     {
		if (useCtrlBreak)
			return new CtrlBreakWatcher(host);
		else
			return new CtrlCWatcher(host);
	}
 }
