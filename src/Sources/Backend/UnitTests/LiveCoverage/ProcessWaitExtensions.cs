using System.Diagnostics;
using System.Threading;

public static class ProcessWaitExtensions
{
	//A handle that becomes signaled when the process exits, so it can be waited on together with other handles.
	public static WaitHandle ToWaitHandle(this Process process)
	{
		var exited = new ManualResetEvent(false);
		process.EnableRaisingEvents = true;
		process.Exited += (s, e) => exited.Set();
		if (process.HasExited)
			exited.Set();
		return exited;
	}
}
