/*
 * Observable running task with status, cancellation and a wait bounded by a millisecond timeout.
 */
using System.ComponentModel;

namespace MeldeTia.Tasks
{
    public interface IRunningTask : INotifyPropertyChanged
    {
        bool IsRunning { get; }
        StatusReport StatusMessage { get; }
        void Cancel();
        bool TryWait(int millisecondsTimeout);
    }
}
