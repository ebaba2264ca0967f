/*
 * Acts as the application host: it takes a name and version from an assembly, owns the message,
 * dialog and theme services, and keeps the most recently built host in a static field for the
 * static helpers. ShowWindow themes a window, stores the host in its resources so FindHost can
 * recover it from elements inside, picks an owner, and shows it modally inside a session scope.
 * Entering a scope pushes the session onto a per-thread stack and leaving pops it, raising
 * WindowChanged each time; the top of that stack is the active window and owns the next dialog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.ObjectSystem.Keyboard;

public class AppHost : IVersionedItem
{
    public readonly string AppName;
    private readonly Version version;
    private readonly Assembly assembly;
    /// <summary>
    /// Thread-local slot holding a ThreadSessionState, so each thread keeps its own window stack
    /// and pending set.
    /// </summary>
    private readonly LocalDataStoreSlot dataSlot;
    public readonly ThemeManager Theme;
    public readonly MessageBoxService Messages;
    public readonly DialogService Windows;
    private readonly DispatchContext dispatcher;
    private string channel;
    /// <summary>
    /// Every constructor overwrites this, so the last host built wins; ProductTitle,
    /// ReportUnhandled, LogError and FindHost with returnDefault read it.
    /// </summary>
    protected static AppHost instance;
    private Window mainWindow;

    public Version Version
    {
        get { return version; }
    }

    public DispatchContext Kind
    {
        get { return dispatcher; }
    }

    public string Channel
    {
        get { return channel; }
        set { channel = value; }
    }

    public readonly PlatformThemeStore Deferred = new PlatformThemeStore();
    /// <summary>
    /// Shared by all threads and guarded by locking the dictionary itself; it holds at most one
    /// session per window.
    /// </summary>
    private Dictionary<Window, WindowSession> sessions = new Dictionary<Window, WindowSession>();
    public readonly PresentationRuleCache Commands = new PresentationRuleCache();
    public readonly PresentationRuleResolver Views = new PresentationRuleResolver();

    public AppHost(string title, Assembly assembly, string documentsService)
    {
        this.AppName = title ?? assembly?.GetName().Name;
        this.version = assembly?.GetName().Version;
        this.dispatcher = new DispatcherScheduler();
        this.assembly = assembly;
        dataSlot = Thread.AllocateDataSlot();
        Messages = new MessageBoxService(this);
        Windows = new DialogService(this);
        Theme = new ThemeManager(documentsService);
        instance = this;
    }

    public string GetCopyright()
    {
        var att = Enumerable.FirstOrDefault(assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true)) as AssemblyCopyrightAttribute;
        if (att != null)
            return att.Copyright;
        return null;
    }

    public static string ProductTitle
    {
        get
        {
            // Falls back to the executing assembly when no host exists; the version shown is the
            // file version read from the assembly file on disk.
            var corlib = instance?.assembly ?? Assembly.GetExecutingAssembly();
            var corFVI = FileVersionInfo.GetVersionInfo(corlib.Location);
            var corV = corFVI.FileVersion;
            return (instance?.AppName ?? corlib.GetName().Name) + " version: " + corV;
        }
    }

    private ThreadSessionState CurrentState
    {
        get
        {
            var col = Thread.GetData(dataSlot) as ThreadSessionState;
            if (col == null)
                Thread.SetData(dataSlot, col = new ThreadSessionState());
            return col;
        }
    }

    public bool HasOpenWindows
    {
        get { return CurrentState.HasWindows; }
    }

    public bool UseFrameless { get; set; }

    public PortableKeyModifiers Modifiers
    {
        get { return KeyboardMapper.GetCurrentModifiers(); }
    }

    protected void RemoveSession(WindowSession window)
    {
        ThreadSessionState collection;
        try
        {
            // Failures while updating the stack or inside WindowChanged handlers are swallowed;
            // the new top window, or null once the stack is empty, is reported with Scope2.Global.
            collection = CurrentState;
            collection.windowStack.Remove(window);
            WindowChanged?.Invoke(this, new WindowEventArgs(collection.windowStack.LastOrDefault()?.Window, Scope2.Global));
        }
        catch
        {
            //We want the window to close regardless of any exceptions
        }

        // This runs even when the block above failed, so the shared map drops the window's session
        // either way.
        lock (sessions)
        {
            sessions.Remove(window.Window);
        }
    }

    protected void AddSession(WindowSession window)
    {
        try
        {
            // Moves the session from the pending set onto the top of this thread's stack before
            // listeners hear of it with Scope2.Local.
            CurrentState.Activate(window);
            WindowChanged?.Invoke(this, new WindowEventArgs(window.Window, Scope2.Local));
        }
        catch
        {
            //We want the window to open regardless of any exceptions
        }
    }

    public Window GetActiveWindow2()
    {
        return CurrentState.ActiveWindow;
    }

    protected void RaiseStatus(string text)
    {
        StatusChanged?.Invoke(text);
    }

    public event Action<string> StatusChanged;

    public event Action<Exception, string> ErrorOccurred;

    protected void RaiseError(Exception ex, string title)
    {
        ErrorOccurred?.Invoke(ex, title);
    }

    protected virtual WindowSession CreateSession(Window window)
    {
        return new WindowSession(this, window);
    }

    protected WindowSession GetOrCreateSession(Window window)
    {
        lock (sessions)
        {
            bool isNew = false;
            WindowSession context;
            if (!sessions.TryGetValue(window, out context))
            {
                sessions[window] = context = CreateSession(window);
                isNew = true;
            }

            // Only a session created by this call and marked ShouldTrack is added to the pending
            // set, which lets HasOpenWindows count it before its scope begins; ShouldTrack stays
            // false unless a subclass sets it.
            if (isNew && context.ShouldTrack)
                CurrentState.pendingWindows.Add(context);
            return context;
        }
    }

    public event EventHandler<WindowEventArgs> WindowChanged;

    /// <summary>
    /// With no host yet, a temporary host is built from null arguments to show the error, and its
    /// constructor also makes it the static instance.
    /// </summary>
    protected internal static void ReportUnhandled(Exception ex)
    {
        (instance ?? new AppHost(null, null, null)).Report(ex);
    }

    public void Report(Exception ex)
    {
        Messages.ReportError(ex);
    }

    public static void Report(FrameworkElement origin, Exception ex)
    {
        FindHost(origin, false)?.Report(ex);
    }

    protected internal static void LogError(Exception ex, string title)
    {
        instance?.RaiseError(ex, title);
    }

    /// <summary>
    /// MessageBoxService.Show consults this when showing a box fails: null, as returned here, makes
    /// Show rethrow, while a value becomes the dialog result.
    /// </summary>
    public virtual Nullable<LogLevel3> HandleMessage(MessageBoxRequest args)
    {
        return default(Nullable<LogLevel3>);
    }

    protected virtual bool ShouldOwn(Window window)
    {
        return window.Owner == null;
    }

    public T1 ShowModel<T1>(IDialogContentProvider<T1> host)
    {
        // The result holder is read only after ShowWindow returns, which is when the modal dialog
        // closes; the main window's icon is used if the content has none.
        ModalContentWindow window = ModalContentWindow.CreateForModel(this, host, out ModalContentWindow.IResultSlot<T1> resultHolder);
        if (window.Icon == null)
        {
            if (mainWindow?.Icon != null)
                window.Icon = mainWindow.Icon;
        }

        ShowWindow(window);
        return resultHolder.Result;
    }

    public void RegisterHost(Control control)
    {
        control.Resources[typeof(AppHost)] = this;
    }

    public virtual Nullable<bool> ShowWindow(Window window)
    {
        // Theme and host registration come first, so the window's content can resolve themed
        // resources and find the host through FindHost.
        Theme.ApplyResources(window);
        RegisterHost(window);
        if (ShouldOwn(window))
        {
            // The owner is this thread's active dialog, otherwise the main window; with neither,
            // the window stays unowned.
            Window parent = CurrentState.ActiveWindow ?? mainWindow;
            if (parent != null)
                window.Owner = parent;
        }

        // The session scope spans exactly the modal ShowDialog call, and the using block ends it
        // even if ShowDialog throws.
        using (GetOrCreateSession(window).BeginScope())
            return window.ShowDialog();
    }

    public void SetMainWindow(Window window)
    {
        if (mainWindow == window)
            return;
        mainWindow = window;
        window.Resources[typeof(AppHost)] = this;
        Theme.ApplyResources(window);
    }

    public void InvokeOnUi(Action a)
    {
        Kind.Dispatch(a, Phase.None);
    }

    public static AppHost FindHost(FrameworkElement fe, bool returnDefault = false)
    {
        // The enclosing window's resources are checked first, then the element's own resource
        // lookup. returnDefault adds the static instance as a last fallback; a null element yields
        // null unless returnDefault is set.
        var c = (fe != null ? GetParentWindow(fe) : null)?.TryFindResource(typeof(AppHost)) as AppHost;
        if (c != null)
            return c;
        c = fe?.TryFindResource(typeof(AppHost)) as AppHost;
        if (c != null)
            return c;
        if (returnDefault)
            return instance;
        return null;
    }

    public static Window GetParentWindow(DependencyObject d)
    {
        return Window.GetWindow(d);
    }

    public static void OpenLink(string link)
    {
        if (string.IsNullOrEmpty(link))
            return;
        if (!link.StartsWith("https://") && !Directory.Exists(link))
            return;

        Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
    }

    internal void ApplyFrameless(Window window, Grid window1ClientContentPanel, int rowIndex = 0)
    {
        // Nothing changes unless UseFrameless is set and MakeWindowFrameless reports success. In
        // that case a title bar is added in the given grid row spanning up to 99 columns, and the
        // window gets a 1-pixel border when the theme supplies a brush.
        if (!UseFrameless)
            return;

        if (TopWindowBar.MakeWindowFrameless(window))
        {
            var bar = new TopWindowBar();
            window1ClientContentPanel.Children.Add(bar);
            Grid.SetRow(bar, rowIndex);
            Grid.SetColumnSpan(bar, 99);
            var b = window.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.ThemedWindow.BorderBrushKey) as Brush;
            if (b != null)
            {
                window.BorderBrush = b;
                window.BorderThickness = new Thickness(1);
            }
        }
    }

    public WizardModel CreateCommandBar(string text, params WizardPage[] buttons)
    {
        return new WizardModel(text, buttons, this, 0, 0);
    }

    public WizardModel CreateCommandBar(string text, int minWidth, int minHeight, params WizardPage[] buttons)
    {
        return new WizardModel(text, buttons, this, minWidth, minHeight);
    }

    /// <summary>
    /// Holds each thread's sessions: windowStack lists entered sessions in order, with the last one
    /// active, and pendingWindows holds tracked sessions that have been created but not yet
    /// entered.
    /// </summary>
    private class ThreadSessionState
    {
        public Window ActiveWindow
        {
            get { return windowStack.LastOrDefault()?.Window; }
        }

        public bool HasWindows
        {
            get { return windowStack.Count > 0 || pendingWindows.Count > 0; }
        }

        public void Activate(WindowSession session)
        {
            pendingWindows.Remove(session);
            windowStack.Add(session);
        }

        public List<WindowSession> windowStack = new List<WindowSession>();
        public HashSet<WindowSession> pendingWindows = new HashSet<WindowSession>();
    }

    protected class WindowSession
    {
        protected readonly AppHost host;
        public readonly Window Window;
        private bool shouldTrack;
        private bool active;

        public bool ShouldTrack
        {
            get { return shouldTrack; }
            protected set { shouldTrack = value; }
        }

        public WindowSession(AppHost context, Window owner)
        {
            host = context;
            Window = owner;
            host?.Theme.SetWindowIcon(owner);
        }

        public IDisposable BeginScope()
        {
            // The active flag makes Enter and EndScope idempotent: a second BeginScope while
            // active does not push again, the first disposal of any returned scope ends it, and
            // later disposals do nothing.
            Enter();
            return new ActionDisposable(EndScope);
        }

        protected void EndScope()
        {
            if (!active)
                return;
            active = false;
            host?.RemoveSession(this);
        }

        protected void Enter()
        {
            if (active)
                return;
            active = true;
            host?.AddSession(this);
        }

        protected void ReportStatus(string text)
        {
            host?.RaiseStatus(text);
        }
    }
}
