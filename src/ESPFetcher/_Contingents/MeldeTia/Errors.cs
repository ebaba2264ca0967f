/*
 * StatusReport is an immutable message with a type, text, a progress fraction where negative means
 * indeterminate, and optional details produced on demand, such as an exception report from
 * BuildReport. OperationStatusReporter keeps live operations as Scope objects sorted by priority,
 * then newest first, and after each change UpdateActiveStatus publishes the first scope status
 * that is not null, or else a sticky error, through Status and PropertyChanged. A scope that ends
 * with an error leaves it sticky under its key until a new scope with that key starts or it is
 * dismissed. Cancellation bumps a generation counter that each scope compares with the value it
 * captured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MeldeTia;


public class StatusReport
{
    /// <summary>
    /// Invoked on each read of Details, so the text is built lazily and never cached; null means
    /// there are no details.
    /// </summary>
    private Func<string> _DetailsProvider;
    private readonly string _Text;
    private readonly double _Progress;
    private readonly StatusReportType _MessageType = StatusReportType.Progress;

    public StatusReport(Exception ex)
    {
        _Text = ex.Message;
        _MessageType = StatusReportType.Error;
        // The report, headed by the assembly name and version, is built only when Details is read.
        _DetailsProvider = () => BuildReport(ex, GetProductVersion());
    }

    public StatusReport(StatusReportType messageType, string text, Func<string> detailsProvider = null)
    {
        _MessageType = messageType;
        _Text = text;
        _DetailsProvider = detailsProvider;
    }

    public StatusReport(string text, double progress = -1)
    {
        _Text = text;
        _Progress = progress;
    }

    public StatusReport(string text, long done, long total)
    {
        _Text = text;
        // A zero or negative total gives an indeterminate -1 instead of an infinite or NaN
        // fraction; otherwise done 3 of total 4 gives 0.75.
        if (total <= 0)
        {
            _Progress = -1;
            return;
        }
        _Progress = (double)done / total;
    }

    private static string GetProductVersion()
    {
        AssemblyName name = Assembly.GetExecutingAssembly().GetName();
        return string.Format("{0} {1}", name.Name, name.Version);
    }

    public StatusReportType MessageType
    {
        get { return _MessageType; }
    }

    public string Text
    {
        get { return _Text; }
    }

    public double Progress
    {
        get { return _Progress; }
    }

    public bool IsIndeterminate
    {
        // Negative values such as -1 count as indeterminate; NaN does not, because NaN < 0 is
        // false.
        get { return Progress < 0; }
    }

    public bool HasDetails
    {
        get { return _DetailsProvider != null; }
    }

    public string Details
    {
        get { return _DetailsProvider?.Invoke(); }
    }

    /// <summary>
    /// Emits the optional header, then each exception along the InnerException chain from outermost
    /// to innermost, each under a line naming its type, with a separator before every inner one.
    /// </summary>
    public static string BuildReport(Exception exception, string header)
    {
        StringBuilder report = new StringBuilder();
        if (header != null)
            report.AppendLine(header);

        for (Exception ex = exception; ex != null; ex = ex.InnerException)
        {
            if (!ReferenceEquals(ex, exception))
                report.AppendLine("------------------ Inner exception ------------------ ");

            report.AppendLine("------------------ " + ex.GetType().FullName + " ------------------");
            report.AppendLine(FormatException(ex));

            // ReflectionTypeLoadException keeps per-type loader failures outside InnerException,
            // so they are listed here.
            var typeLoadException = ex as ReflectionTypeLoadException;
            if (typeLoadException?.LoaderExceptions != null)
            {
                foreach (Exception loaderException in typeLoadException.LoaderExceptions)
                {
                    report.AppendLine("------------------ Loader exception ------------------");
                    report.AppendLine(FormatException(loaderException));
                }
            }
        }
        return report.ToString();
    }

    /// <summary>
    /// Appends to ex.ToString() a one-line trace of Type.Method:ILoffset entries from the
    /// exception's stack frames; any failure while building it, such as a frame with no declaring
    /// type, falls back to plain ex.ToString().
    /// </summary>
    private static string FormatException(Exception ex)
    {
        try
        {
            string trace = string.Join(", ", new StackTrace(ex).GetFrames().Select(f => string.Format("{0}.{1}:{2}", f.GetMethod().DeclaringType.FullName, f.GetMethod().Name, f.GetILOffset())).ToArray());
            return ex.ToString() + "\r\n   trace=[" + trace + "]";
        }
        catch
        {
            return ex.ToString();
        }
    }

    /// <summary>
    /// Strips TargetInvocationException wrappers: one wrapped around another wrapped around an
    /// IOException yields the IOException; if a wrapper's InnerException is null, the original ex
    /// is returned.
    /// </summary>
    public static Exception UnwrapInvocation(Exception ex)
    {
        Exception result = ex;
        while (result is TargetInvocationException)
            result = (result as TargetInvocationException)?.InnerException;
        return result ?? ex;
    }
}

public class MarkerAttribute2 : Attribute { }

public class LabelAttribute : Attribute
{
    public readonly string Label;
    public LabelAttribute(string label)
    {
        Label = label;
    }
}

namespace MeldeTia
{
    /// <summary>
    /// Merges the statuses of concurrent operations into one Status property, raising
    /// PropertyChanged when it changes, plus a separate NonDismissableStatus for errors reported
    /// without a key.
    /// </summary>
    public class OperationStatusReporter : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event Action<string> DebugLineHandler;

        private void ReportDebugLine(string s)
        {
            DebugLineHandler?.Invoke(s);
        }

        public abstract class StatusBase
        {
            public bool ShowCancelButton { get; }
            protected StatusBase(bool showCancelButton)
            {
                ShowCancelButton = showCancelButton;
            }

            public class Progress : StatusBase
            {
                public readonly string Message;
                public readonly double Value;

                public Progress(string message, double value) : base(true)
                {
                    Message = message;
                    Value = value;
                }
            }

            public class Error : StatusBase
            {
                public readonly Exception Exception;

                public Error(Exception exception, bool showCancelButton = true) : base(showCancelButton)
                {
                    Exception = exception;
                }
            }
        }

        /// <summary>
        /// Under the _ActiveScopes lock, picks the first scope in sorted order (highest priority,
        /// then newest) that has an error or progress, else the value of the last sticky error in
        /// dictionary enumeration, else null.
        /// </summary>
        void UpdateActiveStatus()
        {
            lock (_ActiveScopes)
            {
                var status = _ActiveScopes.Select(s => s.Status).Where(s => s != null).FirstOrDefault();
                if (status != null)
                {
                    Status = status;
                    return;
                }

                // On an empty dictionary LastOrDefault returns a default pair whose Value is null,
                // so this falls through to null.
                var sticky = _StickyErrors.LastOrDefault().Value;
                if (sticky != null)
                {
                    Status = sticky;
                    return;
                }
                Status = null;
            }
        }

        private OperationStatusReporter.StatusBase _NonDismissableStatus;

        /// <summary>
        /// Incremented by each cancel; scopes compare it with the value captured at their creation
        /// to answer AbortRequested.
        /// </summary>
        private int _CancellationGeneration;
        OperationStatusReporter.StatusBase _Status;

        /// <summary>
        /// A key makes the error sticky and dismissable, replacing any earlier error under that
        /// key; a null key sets NonDismissableStatus instead, without a cancel button.
        /// </summary>
        public void AttachStickyError(object key, Exception ex)
        {
            if (key != null)
            {
                lock (_ActiveScopes)
                    _StickyErrors[key] = new OperationStatusReporter.StatusBase.Error(ex);
                UpdateActiveStatus();
            }
            else
                NonDismissableStatus = new StatusBase.Error(ex, false);
        }


        public OperationStatusReporter()
        {
        }

        public StatusBase NonDismissableStatus
        {
            get { return _NonDismissableStatus; }
            // Unlike Status, raises PropertyChanged on every assignment, even of the same value.
            private set
            {
                _NonDismissableStatus = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NonDismissableStatus)));
            }
        }

        class Scope : IOperationContext, IProgressSink, IDisposable
        {
            private readonly OperationStatusReporter _Reporter;
            public readonly object Key;
            public readonly int Priority;
            private readonly int _SerialNumber;
            private readonly int _CancellationGeneration;

            private StatusBase.Progress _Progress;
            private StatusBase.Error _Error;

            public Scope(OperationStatusReporter reporter, string description, object key, int priority)
            {
                _Reporter = reporter;
                // Scopes without a key share _DefaultErrorKey, so each new keyless scope clears
                // the previous keyless sticky error.
                Key = key ?? reporter._DefaultErrorKey;
                Priority = priority;
                _SerialNumber = Interlocked.Increment(ref reporter._LastSerialNumber);
                // Captured so that only cancels issued after this point abort this scope.
                _CancellationGeneration = reporter._CancellationGeneration;
                if (description != null)
                    _Progress = new StatusBase.Progress(description, double.NaN);
                lock (reporter._ActiveScopes)
                {
                    // Starting an operation under a key clears the sticky error left by the last
                    // one with that key.
                    reporter._StickyErrors.Remove(Key);
                    reporter._ActiveScopes.Add(this);
                    // Sorts by descending priority, then descending serial: scopes (priority 1,
                    // serial 5), (0, 6), (0, 7) end up ordered 1/5, 0/7, 0/6, so the newest among
                    // equals wins.
                    reporter._ActiveScopes.Sort((a, b) =>
                    {
                        if (a.Priority != b.Priority)
                            return -a.Priority.CompareTo(b.Priority);

                        return -a._SerialNumber.CompareTo(b._SerialNumber);
                    });
                }
                reporter.UpdateActiveStatus();
            }

            /// <summary>
            /// True once the reporter is disposed or CancelOperationsOrDismissErrors has run since
            /// this scope was created.
            /// </summary>
            public bool AbortRequested => _Reporter._Disposed || (_Reporter._CancellationGeneration > _CancellationGeneration);

            public StatusBase Status
            {
                get
                {
                    if (_Error != null)
                        return _Error;
                    if (_Progress != null)
                        return _Progress;
                    return null;
                }
            }

            public void AttachException(Exception ex, string customMessage)
            {
                _Error = new StatusBase.Error(ex);
                _Reporter.UpdateActiveStatus();
            }

            public void ReportDebugLine(string s, LogLevel kind)
            {
                _Reporter?.ReportDebugLine(s);
            }

            public void Dispose()
            {
                lock (_Reporter._ActiveScopes)
                {
                    _Reporter._ActiveScopes.Remove(this);
                    var error = _Error;
                    // An error still attached at the end outlives the scope as a sticky error
                    // under its key, so Status keeps showing it.
                    if (error != null)
                        _Reporter._StickyErrors[Key] = error;
                }
                _Reporter.UpdateActiveStatus();
            }

            public void ReportProgress(string description, double? progressValue = null)
            {
                // A missing value becomes NaN, meaning progress without a known fraction.
                _Progress = new StatusBase.Progress(description, progressValue ?? double.NaN);
                _Reporter.UpdateActiveStatus();
            }
        }

        readonly object _DefaultErrorKey = new object();
        List<Scope> _ActiveScopes = new List<Scope>();
        Dictionary<object, StatusBase.Error> _StickyErrors = new Dictionary<object, StatusBase.Error>();

        /// <summary>
        /// Skips notification when the same instance is assigned again, so repeated
        /// UpdateActiveStatus calls with no change raise nothing.
        /// </summary>
        public StatusBase Status { get { return _Status; } private set { if (ReferenceEquals(value, _Status)) return; _Status = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Status))); } }

        bool _Disposed;

        public void CancelOperationsOrDismissErrors()
        {
            // Bumping the generation makes AbortRequested true for every scope alive now.
            Interlocked.Increment(ref _CancellationGeneration);
            lock (_ActiveScopes)
            {
                // Only when nothing is running does a call dismiss an error, and then just one
                // sticky entry.
                if (_ActiveScopes.Count == 0)
                {
                    var lastSticky = _StickyErrors.LastOrDefault().Key;
                    if (lastSticky != null)
                        _StickyErrors.Remove(lastSticky);
                }
            }
            UpdateActiveStatus();
        }

        int _LastSerialNumber;

        public IOperationContext BeginTrackingProgress(string description, object key = null, int priority = 0)
        {
            return new Scope(this, description, key, priority);
        }

        /// <summary>
        /// Cancels all live scopes first; _Disposed then keeps AbortRequested true for them and for
        /// any scope created later.
        /// </summary>
        public void Dispose()
        {
            CancelOperationsOrDismissErrors();
            _Disposed = true;
        }
    }
}
