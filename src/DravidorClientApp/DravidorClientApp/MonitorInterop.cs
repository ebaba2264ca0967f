using System.Runtime.InteropServices;
using System.Windows;

/// <summary>
///   Used for detecting the work area of the monitor that shows a window.</summary>
public static class MonitorInterop
{
    /// <summary>
    ///   MonitorFromWindow flag that selects the nearest monitor.</summary>
    private const int MonitorDefaultToNearest = 2;

    [DllImport(@"user32", EntryPoint = @"GetMonitorInfo")]
    internal static extern bool GetMonitorInfo(System.IntPtr monitor, ref MonitorInfo info);

    [DllImport(@"user32.dll", EntryPoint = @"MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint window, int flags);

    public static MonitorInfo
    GetMonitorData(nint window)
    {
        // The nearest monitor is used, so a window that is off screen or spans several monitors
        // still gets one.
        var  monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
        // GetMonitorInfo requires Size to hold the struct's byte size before the call.
        MonitorInfo   info = new MonitorInfo
        {
            Size = Marshal.SizeOf(typeof(MonitorInfo))
        };
        GetMonitorInfo(monitor, ref info);
        return info;
    }

    public static Rect?
    GetWindowWorkArea(System.Windows.Window window)
    {
        if (window == null)
            return null;

        var helper = new System.Windows.Interop.WindowInteropHelper(window);
        var info = GetMonitorData(helper.Handle);
        return info.WorkArea.ToRect();
    }

    public static Rect?
    GetElementWorkArea(System.Windows.DependencyObject element)
    {
        var window = System.Windows.Window.GetWindow(element);
        if (window == null)
            return null;

        return GetWindowWorkArea(window);
    }

    /// <summary>
    ///   Mirrors RECT on unmanaged side. Properties simplify work with RECT to Rect.</summary>
    public struct RectInt
    {
        public int Left, Top, Right, Bottom;

        public int Width => Right - Left;

        public int Height => Bottom - Top;

        /// <summary>
        /// Right and Bottom are edges, not extents: Left 0, Right 1920 gives Width 1920.
        /// </summary>
        internal Rect ToRect() => new Rect { X = Left, Y = Top, Width = Width, Height = Height };
    }

    /// <summary>
    ///   Mirrors MONITORINFO on unmanaged side.</summary>
    /// <remarks>
    ///   IMPORTANT: field definition order and size is very important. Change unmanaged type accordingly.</remarks>
    public struct MonitorInfo
    {
        /// <summary>
        /// Fields follow MONITORINFO in order: cbSize, rcMonitor, rcWork, dwFlags.
        /// </summary>
        public int  Size;
        public RectInt Monitor, WorkArea;
        public uint Flags;
    }
}
