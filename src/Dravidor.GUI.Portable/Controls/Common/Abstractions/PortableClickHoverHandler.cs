/*
 * Shows a tooltip popup after the pointer rests over an element for the tooltip initial show
 * delay. PreviewMouseMove records the latest button-free move and its time. A refresh timer polls
 * Update while the element is visible. Once more than half the delay has passed since the last
 * move, Update either shows the tooltip at once or starts a second timer for the rest of the
 * delay. ShowToolTip raises ContentRequested and opens a Popup at the mouse, which closes when the
 * pointer strays too far outside it. _activePopup and _showPopupTimer act as guards, so at most
 * one popup is open or pending at a time.
 */
using System;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Dravidor.GUI.Portable.Abstractions;

public class TooltipHoverMonitor : IDisposable
{
    readonly System.Windows.FrameworkElement _element;
    DispatcherIntervalTimer _refreshTimer;
    DispatcherIntervalTimer _showPopupTimer;
    Popup _activePopup;
    MouseEventArgs _initialArgs;
    DateTime _lastUpdate;
    int _showDelay;
    int _mouseScrollThreshold;
    public TooltipHoverMonitor(System.Windows.FrameworkElement element, int mouseScrollThreshold = 30)
    {
        _element = element;
        _mouseScrollThreshold = mouseScrollThreshold;
        _element.PreviewMouseMove += OnMouseMove;
        // Uses the element's ToolTipService initial show delay, but never less than 100 ms.
        _showDelay = Math.Max(100, System.Windows.Controls.ToolTipService.GetInitialShowDelay(element));

        // Polls at one fifth of the show delay with a 50 ms floor: a 400 ms delay polls every 80
        // ms, and a 100 ms delay polls every 50 ms. It starts enabled only if the element is
        // visible now.
        _refreshTimer = new DispatcherIntervalTimer(Math.Max(50, _showDelay / 5), Update, _element.IsVisible);
        PortableSimpleControl.MonitorVisibility(_element, OnVisibilityChanged);
    }

    public event EventHandler<TooltipRequestEventArgs> ContentRequested;

    void ShowToolTip()
    {
        // Clearing the flag keeps Update idle until the next button-free move, so each resting
        // period asks for content at most once.
        _initialMove = false;
        // Both the pointer being over the element and keyboard focus inside it are required,
        // otherwise nothing is requested.
        if (!UIElementExtensions.IsPointerOver(_element) || !_element.IsKeyboardFocusWithin)
            return;
        var args = new TooltipRequestEventArgs(_initialArgs);
        ContentRequested?.Invoke(this, args);

        // Only UIElement content opens a popup; null or any other object is ignored.
        if (args.Content is System.Windows.UIElement tooltip)
        {
            _activePopup = new Popup()
            {
                PlacementTarget = _element,
                Child = tooltip,
                HorizontalOffset = 5,
                Placement = PlacementMode.Mouse,
                StaysOpen = false
            };
			
			_activePopup.PreviewMouseMove += OnPopupMouseMove;
            _activePopup.Closed += OnPopupClosed;
            _activePopup.IsOpen = true;
        }
    }

    void OnPopupMouseMove(object sender, MouseEventArgs e)
    {
        if (_activePopup?.IsOpen ?? false)
        {
            if (_activePopup?.Child is System.Windows.FrameworkElement state)
            {
                // Measures how far the pointer is outside the child's bounds on each axis, and is
                // zero when inside. With a 200-wide child, X = 240 gives dx = 40, which exceeds
                // the default threshold of 30 and closes the popup.
                var ms = e.GetPosition(state);
                double dx = 0, dy = 0;
                var size = UIElementExtensions.GetRenderSize(state);
                if (ms.X < 0)
                    dx = -ms.X;
                else if (ms.X > size.Width)
                    dx = ms.X - size.Width;

                if (ms.Y < 0)
                    dy = -ms.Y;
                else if (ms.Y > size.Height)
                    dy = ms.Y - size.Height;

                if (Math.Max(dx, dy) > _mouseScrollThreshold)
                    _activePopup.IsOpen = false;
            }
        }
    }

    void Update(object sender, EventArgs a)
    {
        // Does nothing without a fresh move, while a popup is open, or while a show is already
        // scheduled.
        if (!_initialMove || _activePopup != null || _showPopupTimer != null)
            return;
        var delta = (int)(DateTime.Now - _lastUpdate).TotalMilliseconds;

        // With a 500 ms delay and 300 ms elapsed, remaining is 200, so the show timer fires 200 ms
        // later. At 520 ms elapsed, remaining is negative and the tooltip shows at once.
        if (delta > _showDelay / 2)
        {
            int remaining = _showDelay - delta;
            if (remaining <= 0)
            {
                ShowToolTip();
                return;
            }

            _showPopupTimer?.Stop();
            _showPopupTimer = new DispatcherIntervalTimer(remaining, OnOpenToolTip, true);
        }
    }

    void OnOpenToolTip(object sender, EventArgs a)
    {
        _showPopupTimer?.Stop();
        _showPopupTimer = null;
        ShowToolTip();
    }

    bool _initialMove = true;

    void OnMouseMove(object sender, MouseEventArgs args)
    {
        // Moves with the left or right button held do not restart the resting clock.
        if (!UIElementExtensions.IsLeftButtonPressed(args, _element) && !UIElementExtensions.IsRightButtonPressed(args, _element))
        {
            _initialArgs = args;
            _lastUpdate = DateTime.Now;
            _initialMove = true;
        }
    }
	
    public void Dispose()
    {
        _element.PreviewMouseMove -= OnMouseMove;
        _refreshTimer?.Stop();
        _showPopupTimer?.Stop();
        _showPopupTimer = null;
    }

    void OnVisibilityChanged(bool isVisible)
    {
        _refreshTimer.IsEnabled = isVisible;
    }

    void OnPopupClosed(object sender, EventArgs e)
    {
        // Clearing the popup lets Update schedule the next tooltip.
        _activePopup = null;
    }
}

/// <summary>
/// Passes the mouse args of the last button-free move to handlers, which set Content to supply the
/// tooltip.
/// </summary>
public class TooltipRequestEventArgs : EventArgs
{
    public readonly MouseEventArgs MouseArgs;
    public TooltipRequestEventArgs(MouseEventArgs args)
    {
        MouseArgs = args;
    }

    public object Content { get; set; }
}
