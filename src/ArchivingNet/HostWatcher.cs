/*
 * Finds an element's AppHost lazily: each visibility change retries FindHost until a host turns
 * up, then HostChanged fires once and that host is kept. WatchHost reports a host found during
 * construction at once and reports a later one through the event.
 */
using System;
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;

public class HostWatcher
{
    private AppHost host;
    public AppHost Host
    {
        get { return host; }
        private set { host = value; }
    }

    public event PairHandler<HostWatcher, AppHost> HostChanged;
    public HostWatcher(FrameworkElement fe)
    {
        PortableSimpleControl.MonitorVisibility(fe, visible =>
        {
            if (Host == null)
            {
                Host = AppHost.FindHost(fe);
                if (Host != null)
                    HostChanged?.Invoke(this, Host);
            }
        });
    }

    public static void WatchHost(FrameworkElement fe, Action<AppHost> onOwnershipChange)
    {
        var watcher = new HostWatcher(fe);
        if (watcher.Host != null)
            onOwnershipChange(watcher.Host);
        watcher.HostChanged += (s, newHost) => onOwnershipChange(newHost);
    }

    public void ReportHostError(Exception ex)
    {
        Host?.Report(ex);
    }
}
