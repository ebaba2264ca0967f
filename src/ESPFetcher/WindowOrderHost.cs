/*
 * Decides which native window should own a WPF window when the window's workaround mode asks for
 * it, and relays message-box requests and status text for the host. Each window gets an
 * OwnerWindowTracker session from CreateSession. ShowWindow, or the static ApplyWorkaroundMode,
 * calls ApplyOwner on that session. In Win32 mode, ApplyOwner runs FindTopLevelWindow to pick an
 * owner among this thread's windows, and the WindowSuggested event can override that choice. The
 * tracker also starts a one-shot timer once the native handle exists, which pulls the window to
 * the foreground. The rest of the file holds a lazily highlighted tree-node view model, a WinForms
 * message-box adapter, and helpers that walk WPF trees and convert System.Drawing values to WPF
 * ones.
 */
using Dravidor.GUI.WPF.AttachedProperties.Internal;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows;
using System.Reflection;
using System.Linq;

public class WindowOrderHost : AppHost
{
    /// <summary>
    /// Stays null until InitializeMessageQueue runs; afterwards it collects every status message
    /// the host reports.
    /// </summary>
    internal List<string> pendingMessages;
    public WindowOrderHost(string name, Assembly assembly, string argument) : base(name, assembly, argument) { }
    /// <summary>
    /// Calling this more than once is harmless: the null check keeps a second call from adding
    /// another StatusChanged handler, so each message is queued only once.
    /// </summary>
    public void InitializeMessageQueue()
    {
        if (pendingMessages != null) return;
        pendingMessages = new List<string>();
        StatusChanged += (message) => { EnqueueMessage(message); };
    }
    /// <summary>
    /// Lets subscribers of WindowSuggested override the owner choice. A handler may replace the
    /// Handle in the args. If a handler throws, the result is IntPtr.Zero, which FindTopLevelWindow
    /// treats as no suggestion and falls back to its own pick.
    /// </summary>
    IntPtr SuggestWindow(IntPtr[] candidates, IntPtr defaultWindow)
    {
        try 
        {
            HandlesEventArgs args = new HandlesEventArgs(candidates, defaultWindow);
            WindowSuggested?.Invoke(this, args);
            return args.Handle;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }
    /// <summary>
    /// Shows requests through the WinForms message box and turns the clicked button into a
    /// LogLevel3 value.
    /// </summary>
    public override LogLevel3? HandleMessage(MessageBoxRequest request) { return MessageBoxAdapter.ShowMessageBox(request); }

    public event EventHandler<HandlesEventArgs> WindowSuggested;
    /// <summary>
    /// Does nothing when the current AppHost instance is not a WindowOrderHost, or when the
    /// window's session is not an OwnerWindowTracker.
    /// </summary>
    internal static void ApplyWorkaroundMode(Window window, Dravidor.GUI.WPF.AttachedProperties.Internal.WindowOrderWorkaroundMode mode) { ((AppHost.instance as WindowOrderHost)?.GetOrCreateSession(window) as OwnerWindowTracker)?.ApplyOwner(mode); }
    public override bool? ShowWindow(Window window)
    {
        // The owner is applied before the base call shows the window, so the chosen owner is
        // already in place when the window appears.
        if (window.Style != null)
        {
            (GetOrCreateSession(window) as OwnerWindowTracker)?.ApplyOwner(WindowOrderWorkaround.GetWorkaroundMode(window));
        }
        return base.ShowWindow(window);
    }
    /// <summary>
    /// Ownership by the base host only applies when no workaround mode is set. Any other mode
    /// leaves the owner to ApplyOwner.
    /// </summary>
    protected override bool ShouldOwn(Window window) { return base.ShouldOwn(window) && WindowOrderWorkaround.GetWorkaroundMode(window) == Dravidor.GUI.WPF.AttachedProperties.Internal.WindowOrderWorkaroundMode.None; }
    protected override AppHost.WindowSession CreateSession(Window window) { return new OwnerWindowTracker(this, window); }
    /// <summary>
    /// The mask covers the Win32 WS_VISIBLE (0x10000000) and WS_DISABLED (0x08000000) bits. The
    /// comparison is true only when the window is visible and not disabled.
    /// </summary>
    private static bool IsEnabledVisibleWindow(IntPtr handle)
    {
        if (((long)NativeMethods.GetWindowLong(handle, NativeMethods.GwlStyle) & 0x18000000L) == 0x10000000L)
            return true;
        return false;
    }
    internal static void Report(Exception exception)
    {
        AppHost.ReportUnhandled(exception);
    }
    internal static void LogError(Exception exception, string context)
    {
        AppHost.LogError(exception, context);
    }
    public void AddMessage(string message)
    {
        RaiseStatus(message);
    }
    /// <summary>
    /// Only reached through the StatusChanged handler, which InitializeMessageQueue subscribes
    /// after it has created the list.
    /// </summary>
    private void EnqueueMessage(string message)
    {
        pendingMessages.Add(message);
    }

    /// <summary>
    /// Session for one window. It hooks the window's lifecycle events in its constructor and
    /// unhooks them all in OnClosed.
    /// </summary>
    private class OwnerWindowTracker : AppHost.WindowSession
    {
        /// <summary>
        /// Non-null only between OnSourceInitialized and the first tick or close. It also acts as
        /// the flag that the tick still has work to do.
        /// </summary>
        DispatcherTimer foregroundTimer;
        DateTime lastActivated;
        public OwnerWindowTracker(AppHost ownerHost, Window window) : base(ownerHost, window)
        {
            Window.SourceInitialized += OnSourceInitialized;
            Window.Closed += OnClosed;
            Window.Activated += OnActivated;
            Window.Deactivated += OnDeactivated;
            ShouldTrack = true;
        }
        void StopForegroundTimer()
        {
            foregroundTimer?.Stop();
            foregroundTimer = null;
        }
        /// <summary>
        /// Fires once, 200 ms after the native handle exists. If another window is active by then,
        /// it pushes this window to the foreground. The timer is stopped afterwards even if the
        /// interop calls throw, so the tick never repeats.
        /// </summary>
        void OnForegroundTimerTick(object sender, EventArgs e)
        {
            try
            {
                WindowInteropHelper helper = new WindowInteropHelper(Window);
                IntPtr activeWindow = NativeMethods.GetActiveWindow();
                if (foregroundTimer != null)
                    if (activeWindow != helper.Handle)
                        NativeMethods.SetForegroundWindow(helper.Handle);
            }
            catch { }
            StopForegroundTimer();
        }
        /// <summary>
        /// Holds the time of the latest activation; deactivation resets it to DateTime.MinValue.
        /// </summary>
        void OnActivated(object sender, EventArgs e) { lastActivated = DateTime.Now; }
        void OnDeactivated(object sender, EventArgs e) { lastActivated = DateTime.MinValue; }
        /// <summary>
        /// Picks an owner in this order: the active window unless it is topmost; the only visible,
        /// enabled window of this thread; otherwise a candidate from the largest window, which the
        /// WindowSuggested handlers may override. Returns IntPtr.Zero when the thread has no
        /// candidate windows.
        /// </summary>
        protected IntPtr FindTopLevelWindow()
        {
            {
                ReportStatus("Determining the top-level window to show a WPF popup...");

                IntPtr active = NativeMethods.GetActiveWindow();
                // A topmost active window is passed over, since an owner with the WS_EX_TOPMOST
                // flag (8) would make the dialog topmost too.
                if (active != IntPtr.Zero && ((long)NativeMethods.GetWindowLong(active, NativeMethods.GwlExStyle) & NativeMethods.WsExTopmost) == 0)
                {
                    ReportStatus($"GetActiveWindow() returned {active.ToInt64():x}. Will use it.");
                    return active;
                }

                List<IntPtr> foundWindows = new List<IntPtr>();
                // Only windows on the calling thread are enumerated, so this must run on the UI
                // thread that created them. The callback returns true so that enumeration
                // continues through every window.
                NativeMethods.EnumThreadWindows(NativeMethods.GetCurrentThreadId(), (h, p) =>
                {
                    if (IsEnabledVisibleWindow(h))
                        foundWindows.Add(h);
                    return true;
                }, IntPtr.Zero);
                if (foundWindows.Count == 1)
                {
                    ReportStatus($"Found a single visible window that is not disabled({foundWindows[0].ToInt64():x}). Will use it.");
                    return foundWindows[0];
                }

                ReportStatus($"Found {foundWindows.Count} visible windows. Analyzing...");
                long bestArea = 0;
                IntPtr bestOption = IntPtr.Zero;
                List<IntPtr> topLevelWindows = new List<IntPtr>();
                foreach (IntPtr i in foundWindows)
                {
                    NativeMethods.NativeRect r;
                    // Zero-area windows are skipped entirely and are not counted in the caption
                    // check. A window whose rectangle can't be read still gets the caption check.
                    if (NativeMethods.GetWindowRect(i, out r))
                    {
                        long area = r.Width * r.Height;
                        if (area == 0)
                            continue;
                        if (area > bestArea)
                        {
                            bestArea = area;
                            bestOption = i;
                        }
                    }
                    // A window counts here when neither bit of the Caption mask (0x00C00000) is
                    // set.
                    if (((long)NativeMethods.GetWindowLong(i, NativeMethods.GwlStyle) & (long)NativeMethods.WindowStyle2.Caption) == 0)
                        topLevelWindows.Add(i);
                }
                var best = bestOption;
                // A single captionless window beats the largest one. For example, take A (800×600,
                // area 480000, with a caption) and B (300×200, no caption). bestOption is A, but
                // topLevelWindows holds only B, so best becomes B.
                if(topLevelWindows.Count == 1)
                    best = topLevelWindows[0];

                IntPtr suggested = (host as WindowOrderHost)?.SuggestWindow(foundWindows.ToArray(), best) ?? IntPtr.Zero;
                ReportStatus($"GUI host suggests using {suggested.ToInt64():x}");
                // A suggestion is accepted only if it was one of the enumerated candidates. Any
                // other handle is discarded in favour of best.
                if (suggested != IntPtr.Zero && !foundWindows.Contains(suggested))
                {
                    ReportStatus($"Suggested window is not included in the original list. Reverting...");
                    suggested = IntPtr.Zero;
                }
                if (suggested == IntPtr.Zero)
                {
                    ReportStatus($"Defaulting to {best.ToInt64():x}.");
                    suggested = best;
                }
                ReportStatus($"Will show the dialog on top of {suggested.ToInt64():x}.");
                return suggested;
            }
        }
        /// <summary>
        /// Only Win32 mode acts. An existing owner that is still visible and enabled is kept, so
        /// showing the window again does not repeat the search.
        /// </summary>
        public void ApplyOwner(Dravidor.GUI.WPF.AttachedProperties.Internal.WindowOrderWorkaroundMode mode)
        {
            if (mode == Dravidor.GUI.WPF.AttachedProperties.Internal.WindowOrderWorkaroundMode.Win32)
            {
                WindowInteropHelper helper = new WindowInteropHelper(Window);
                if (helper.Owner != IntPtr.Zero && WindowOrderHost.IsEnabledVisibleWindow(helper.Owner))
                    return;

                IntPtr suggested = FindTopLevelWindow();
                if (suggested != IntPtr.Zero)
                {
                    try
                    {
                        // If assigning the owner throws, the exception is swallowed and the window
                        // is shown without that owner.
                        helper.Owner = suggested;
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Removes every handler the constructor added and stops a pending timer, so a closed
        /// window gets no more foreground tick.
        /// </summary>
        void OnClosed(object sender, EventArgs e)
        {
            EndScope();
            Window.SourceInitialized -= OnSourceInitialized;
            Window.Closed -= OnClosed;
            Window.Activated -= OnActivated;
            Window.Deactivated -= OnDeactivated;
            StopForegroundTimer();
        }
        /// <summary>
        /// The timer is created here rather than in the constructor because the tick needs the
        /// native handle, which exists only after SourceInitialized. A timer that is still running
        /// is stopped first.
        /// </summary>
        void OnSourceInitialized(object sender, EventArgs e)
        {
            Enter();
            StopForegroundTimer();
            foregroundTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 200), IsEnabled = true };
            foregroundTimer.Tick += OnForegroundTimerTick;
        }
    }
    private static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr param);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);
        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetWindowText(IntPtr handle, System.Text.StringBuilder text, int maxCount);
        /// <summary>
        /// Reads at most maxLength characters of the title into a buffer sized to that limit.
        /// </summary>
        public static string GetWindowTitle(IntPtr handle, int maxLength = 1024)
        {
            var sb = new System.Text.StringBuilder { Capacity = maxLength };
            GetWindowText(handle, sb, sb.Capacity);
            return sb.ToString();
        }
        [DllImport("user32", SetLastError = true)]
        public static extern bool GetWindowInfo(IntPtr handle, ref WindowInfo info);
        /// <summary>
        /// Enum.GetValues returns values sorted by unsigned magnitude, and each match clears its
        /// bits before later values are tested. For style 0x00C00000, DialogFrame (0x00400000) and
        /// Border (0x00800000) match first, so Caption (0x00C00000) no longer matches.
        /// </summary>
        public static string FlagsToNames(uint flags, Type enumType)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var val in Enum.GetValues(enumType))
            {
                uint testmask = Convert.ToUInt32(val);
                if ((flags & testmask) == testmask)
                {
                    flags &= ~testmask;
                    sb.Append($"{val} ");
                }
            }
            return sb.ToString();
        }
        public static string WindowStyleToNames(uint style) { return FlagsToNames(style, typeof(WindowStyle2)); }
        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr handle);

        public enum WindowStyle2 : uint
        {
            Border = 0x00800000,
            Caption = 0x00C00000,
            Child = 0x40000000,
            ClipSiblings = 0x02000000,
            ClipChildren = 0x04000000,
            Disabled = 0x08000000,
            DialogFrame = 0x00400000,
            Group = 0x00020000,
            TabStop = 0x00100000,
            Visible = 0x01000000,
            MaximizeBox = 0x00010000,
            Minimized = 0x20000000,
            ChildGroup = 0x00020000,
            None = 0,
            OverlappedWindow = 0x00C00000 | 0x00040000 | 0x00020000 | 0x00010000 | 0x00080000,
            Popup = 0x80000000,
            PopupCaption = Popup | Border | SysMenu,
            ThickFrame = 0x00040000,
            SysMenu = 0x00080000,
            MinimizeBox = 0x00010000,
            HScroll = 0x10000000,
            VScroll = 0x00200000,
        }
        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowLong(IntPtr handle, int index);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();
        /// <summary>
        /// Field order mirrors the Win32 WINDOWINFO layout that GetWindowInfo fills.
        /// </summary>
        public struct WindowInfo
        {
            public int Size;
            public NativeRect WindowRect;
            public NativeRect ClientRect;
            public int Style;
            public int ExStyle;
            public uint WindowStatus;
            public uint BorderWidth;
            public uint BorderHeight;
            public ushort WindowType;
            public ushort CreatorVersion;
        }
        public struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;


            /// <summary>
            /// Width and Height are plain differences of the edges. For example, Left 100 and Right
            /// 900 give 800, and an 800×600 rectangle gives FindTopLevelWindow an area of 480000.
            /// </summary>
            public long Width { get { return Right - Left; } }

            public long Height { get { return Bottom - Top; } }
        }
        public delegate bool EnumWindowsProc(IntPtr handle, IntPtr param);

        public enum WindowExStyle : uint
        {
            AcceptFiles = 0x00000010,
            Composited = 0x00040000,
            ClientEdge = 0x00000200,
            Layered = 0x02000000,
            ContextHelp = 0x00000400,
            ControlParent = 0x00010000,
            DlgModalFrame = 0x00000001,
            StaticEdge = 0x00080000,
            WindowEdge = 0x00400000,
            NoneEx = 0x00000000,
            NoParentNotify = 0x00004000,
            NoActivateEx = 0x00000000,
            MdiChild = 0x00000040,
            NoRedirectionBitmap = 0x08000000,
            Transparent = 0x00100000,
            Topmost = 0x00000004,
            ToolWindowStack = 0x00000300,
            ToolWindowAll = 0x00000008 | 0x00000100 | 0x00000080,
            RightToLeftLayout = 0x00001000,
            LeftAligned = 0x00000000,
            ToolWindow = 0x00002000,
            OverlappedFrame = 0x00020000,
            ToolBoxStyle = 0x00000080,
            TopmostFlag = 0x00000008,
            ContextBand = 0x00000020,
            ClientRtl = 0x00000100,
        }
        /// <summary>
        /// Win32 GetWindowLong indexes for the style (GWL_STYLE) and extended style (GWL_EXSTYLE).
        /// </summary>
        public const int GwlStyle = -16;
        public const int GwlExStyle = -20;
        public const int WsExTopmost = 8;
    }
}

namespace Dravidor.GUI.WPF.TreeView
{
    public class GridTreeLinesPresenter : TreeItemView.TreeLinesElement
    {
        /// <summary>
        /// Reads and writes the inherited highlightSelection field under this name.
        /// </summary>
        public bool DivertMouseClicks { get { return highlightSelection; } set { highlightSelection = value; } }
    }
}

/// <summary>
/// Tree node whose highlighted label is computed on first read and cached. SetSource discards the
/// cache and notifies bindings.
/// </summary>
public class ColoredBlocksViewModel : TreeNode, System.ComponentModel.INotifyPropertyChanged
{
    MeldeTia.Text.ColoredTextBlockCollection coloredBlocks;
    bool coloredBlocksComputed;
    MatchingFilterBase.IFilterMatcher matcher;
    Type sourceType;
    int sourceIndex;
    public ColoredBlocksViewModel(string label) : base(label) { }
    /// <summary>
    /// The computed flag is set even when matcher is null. A null result is therefore cached and
    /// returned until SetSource resets the flag.
    /// </summary>
    public virtual MeldeTia.Text.ColoredTextBlockCollection ColoredBlocks { get { if (!coloredBlocksComputed) { coloredBlocksComputed = true; coloredBlocks = matcher?.Highlight(Label, sourceType, sourceIndex, null); } return coloredBlocks; } }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }

    public virtual LogLevel2 GetAvailability(MatchingFilterBase.IFilterMatcher filterMatcher)
    {
        // Returns Medium only when a matcher exists and the label does not match it. A null
        // matcher gives None.
        return filterMatcher != null && !filterMatcher.IsMatch(Label) ? LogLevel2.Medium : LogLevel2.None;
    }
    /// <summary>
    /// The cache is invalidated before PropertyChanged is raised, so a binding that rereads
    /// ColoredBlocks inside the handler gets a fresh result built from the new matcher, type and
    /// index.
    /// </summary>
    internal void SetSource(MatchingFilterBase.IFilterMatcher filterMatcher, Type type, int index)
    {
        coloredBlocksComputed = false;
        matcher = filterMatcher;
        sourceType = type;
        sourceIndex = index;
        OnPropertyChanged(nameof(ColoredBlocks));
    }
}

public class MessageBoxAdapter
{
    /// <summary>
    /// One-to-one mapping with ToDialogResult, so a value converted there and back returns
    /// unchanged. Any unlisted result maps to Off.
    /// </summary>
    public static LogLevel3 ToCommonResult(System.Windows.Forms.DialogResult result)
    {
        switch (result)
        {
            default:
            case System.Windows.Forms.DialogResult.None:
                return LogLevel3.Off;
            case System.Windows.Forms.DialogResult.OK:
                return LogLevel3.Fatal;
            case System.Windows.Forms.DialogResult.Cancel:
                return LogLevel3.Error;
            case System.Windows.Forms.DialogResult.Abort:
                return LogLevel3.Warn;
            case System.Windows.Forms.DialogResult.Retry:
                return LogLevel3.Info;
            case System.Windows.Forms.DialogResult.Ignore:
                return LogLevel3.Debug;
            case System.Windows.Forms.DialogResult.Yes:
                return LogLevel3.Trace;
            case System.Windows.Forms.DialogResult.No:
                return LogLevel3.All;
        }
    }
    /// <summary>
    /// Inverse of ToCommonResult; any unlisted value maps to DialogResult.None.
    /// </summary>
    public static System.Windows.Forms.DialogResult ToDialogResult(LogLevel3 result)
    {
        switch (result)
        {
            default:
            case LogLevel3.Off:
                return System.Windows.Forms.DialogResult.None;
            case LogLevel3.Fatal:
                return System.Windows.Forms.DialogResult.OK;
            case LogLevel3.Error:
                return System.Windows.Forms.DialogResult.Cancel;
            case LogLevel3.Warn:
                return System.Windows.Forms.DialogResult.Abort;
            case LogLevel3.Info:
                return System.Windows.Forms.DialogResult.Retry;
            case LogLevel3.Debug:
                return System.Windows.Forms.DialogResult.Ignore;
            case LogLevel3.Trace:
                return System.Windows.Forms.DialogResult.Yes;
            case LogLevel3.All:
                return System.Windows.Forms.DialogResult.No;
        }
    }
    public static LogLevel3 ShowMessageBox(MessageBoxRequest request)
    {
        System.Windows.Forms.MessageBoxButtons buttons;
        System.Windows.Forms.MessageBoxIcon icon;
        // An unrecognised buttons value falls back to a single OK button.
        switch(request.buttons)
        {
            default:
            case Month.January:
                buttons = System.Windows.Forms.MessageBoxButtons.OK;
                break;
            case Month.February:
                buttons = System.Windows.Forms.MessageBoxButtons.OKCancel;
                break;
            case Month.March:
                buttons = System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore;
                break;
            case Month.April:
                buttons = System.Windows.Forms.MessageBoxButtons.YesNoCancel;
                break;
            case Month.May:
                buttons = System.Windows.Forms.MessageBoxButtons.YesNo;
                break;
            case Month.June:
                buttons = System.Windows.Forms.MessageBoxButtons.RetryCancel;
                break;
        }

        // Hint gets no icon, just like None and any unrecognised image type.
        switch (request.imageType)
        {
            default:
            case Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.None:
                icon = System.Windows.Forms.MessageBoxIcon.None;
                break;
            case Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Info:
                icon = System.Windows.Forms.MessageBoxIcon.Asterisk;
                break;
            case Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question:
                icon = System.Windows.Forms.MessageBoxIcon.Question;
                break;
            case Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Warning:
                icon = System.Windows.Forms.MessageBoxIcon.Exclamation;
                break;
            case Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Error:
                icon = System.Windows.Forms.MessageBoxIcon.Hand;
                break;
            case Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Hint:
                icon = System.Windows.Forms.MessageBoxIcon.None;
                break;
        }
        return ToCommonResult(System.Windows.Forms.MessageBox.Show(request.Message, request.caption, buttons, icon));
    }
}

public static class VisualTreeExtensions
{
    /// <summary>
    /// The start object itself is tested first, so a match on obj returns obj. Returns null once
    /// the walk runs past the root.
    /// </summary>
    public static T1 FindVisualAncestor<T1>(System.Windows.DependencyObject obj) where T1 : class { for (; obj != null; obj = System.Windows.Media.VisualTreeHelper.GetParent(obj)) { var match = obj as T1; if (match != null) return (T1)match; } return null; }
    public static T1 FindLogicalAncestor<T1>(System.Windows.DependencyObject obj) where T1 : class { for (; obj != null; obj = System.Windows.LogicalTreeHelper.GetParent(obj)) { var match = obj as T1; if (match != null) return (T1)match; } return null; }
    /// <summary>
    /// Lazily yields obj and then each parent up to the root; a null start yields nothing.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> VisualAncestors(System.Windows.DependencyObject obj) { for (; obj != null; obj = System.Windows.Media.VisualTreeHelper.GetParent(obj)) yield return obj; }
    public static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> LogicalAncestors(System.Windows.DependencyObject obj) { for (; obj != null; obj = System.Windows.LogicalTreeHelper.GetParent(obj)) yield return obj; }
    public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color color) { return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B); }
    public static System.Windows.Media.SolidColorBrush ToBrush(this System.Drawing.Color color) { return new System.Windows.Media.SolidColorBrush(color.ToMediaColor()); }
    /// <summary>
    /// Only the default (empty) Color triggers the fallback brush.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush ToBrushOrFallback(this System.Drawing.Color color, System.Windows.Media.SolidColorBrush fallback) { if (color == default(System.Drawing.Color)) return fallback; return color.ToBrush(); }
    public static System.Windows.Media.SolidColorBrush ToBrushOrColor(this System.Drawing.Color color, System.Drawing.Color fallback) { if (color == default(System.Drawing.Color)) color = fallback; return color.ToBrush(); }
    /// <summary>
    /// Converts points to WPF device-independent units at 96 per inch. For example, 9 pt becomes 9
    /// × 96 / 72 = 12. Only the italic and bold flags carry over.
    /// </summary>
    public static System.Windows.Media.Typeface ToTypeface(this System.Drawing.Font font, out double size) { size = font.Size * 96.0f / 72.0f; return new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily(font.FontFamily.Name), (font.Style & System.Drawing.FontStyle.Italic) != 0 ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal, (font.Style & System.Drawing.FontStyle.Bold) != 0 ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal); }
    /// <summary>
    /// Same conversion as ToTypeface, but truncated to an int: 10 pt gives 13.33, stored as 13.
    /// </summary>
    public static Dravidor.GUI.Portable.Theming.PortableFontSpecifier ToPortableFont(this System.Drawing.Font font) { return new Dravidor.GUI.Portable.Theming.PortableFontSpecifier() { FontFamily = font.FontFamily.Name, Size = (int)(font.Size * 96.0f / 72.0f) }; }
    /// <summary>
    /// Skips the square root, which is enough for comparing distances. For example, (0,0) and (3,4)
    /// give 25.
    /// </summary>
    public static double SquaredDistance(System.Windows.Point first, System.Windows.Point second) { return (first.X - second.X) * (first.X - second.X) + (first.Y - second.Y) * (first.Y - second.Y); }
    public static System.Windows.Media.Imaging.BitmapImage ToBitmapImage(this System.Drawing.Image image)
    {
        if (image == null) return null;
        System.IO.MemoryStream ms = new System.IO.MemoryStream();
        image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // Save leaves the stream positioned at its end. Without rewinding, the bitmap would read
        // no data.
        ms.Position = 0;
        System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        return bitmap;
    }
    public static byte[] ToPngBytes(this System.Drawing.Image image)
    {
        if (image == null) return null;
        System.IO.MemoryStream ms = new System.IO.MemoryStream();
        image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }
    /// <summary>
    /// Depth-first search: each child is tested before its own subtree, and the first match in
    /// child order wins. The parent itself is never returned.
    /// </summary>
    public static T1 FindVisualDescendant<T1>(System.Windows.DependencyObject parent) where T1 : System.Windows.DependencyObject
    {
        if (parent == null) return null;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            T1 c = (child as T1) ?? FindVisualDescendant<T1>(child);
            if (c != null) return c;
        }
        return null;
    }
    /// <summary>
    /// Same result as ToBrushOrFallback, but callable without extension syntax.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush ToBrushWithFallback(System.Drawing.Color color, System.Windows.Media.SolidColorBrush fallback)
    {
        if (color == default(System.Drawing.Color)) return fallback;
        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
    }
}
