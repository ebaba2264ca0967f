/*
 * Turns a press on a ListBoxItem followed by a left-button drag into a drag-and-drop operation.
 * Mouse-down records the item's DataContext and the press position. A later move with the left
 * button still held, once far enough away, raises DragRequested. If a handler sets Data, the drag
 * starts through DragDropHelper. The recorded data is cleared once raised, when the button is no
 * longer held, or on any exception, so one press raises at most one request.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Abstractions;

public class DragStartDetector : IDisposable
{
    private readonly System.Windows.FrameworkElement _element;
    Point _preDragCoordinates;
    object _mouseDownData;
    const int DragThreshold = 5;
    public DragStartDetector(System.Windows.FrameworkElement element)
    {
        _element = element;
        _element.PreviewMouseDown += RegisterMouseDown;
        _element.PreviewMouseMove += HandleDragMove;
    }

    void HandleDragMove(object sender, MouseEventArgs e)
    {
        try
        {
            if (_mouseDownData != null && UIElementExtensions.IsLeftButtonPressed(e, _element))
            {
                // Compares against 25, five pixels squared: a move of (3,4) gives 9 + 16 = 25 and
                // starts the drag.
                if (TreeHelpers.DistanceSquared(_preDragCoordinates, e.GetPosition(_element)) >= 25)
                {
                    var info = new DragRequestEventArgs(_mouseDownData);
                    // Cleared before raising the event, so further moves during the same press
                    // cannot raise it again.
                    _mouseDownData = null;
                    DragRequested?.Invoke(_element, info);
                    if (info.Data != null)
                        DragDropHelper.StartDragWithData(_element, e, info.Data, info.Effects, info.DataType);

                }
            }
            else _mouseDownData = null;
        }
        catch
        {
            _mouseDownData = null;
        }
    }

    void RegisterMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Finds the nearest ListBoxItem above the clicked element. A press outside any item clears
        // the pending data.
        var li = PortableSimpleControl.WalkParentChain(e.OriginalSource as FrameworkElement, false).OfType<System.Windows.Controls.ListBoxItem>().FirstOrDefault();
        if (li != null)
        {
            _preDragCoordinates = e.GetPosition(_element);
            _mouseDownData = li.DataContext;
        }
        else _mouseDownData = null;
    }

    public event EventHandler<DragRequestEventArgs> DragRequested;

    public void Dispose()
    {
        _element.PreviewMouseDown -= RegisterMouseDown;
        _element.PreviewMouseMove -= HandleDragMove;
    }
}

/// <summary>
/// Source holds the pressed item's DataContext. A handler supplies what to drag by setting Data,
/// DataType and Effects, where Effects defaults to Link.
/// </summary>
public class DragRequestEventArgs : EventArgs
{
    public readonly object Source;
    private Type _type;
    private object _data;
    private DragDropEffects _effect = DragDropEffects.Link;

    public Type DataType
    {
        get => _type;
        set => _type = value;
    }

    public object Data
    {
        get => _data;
        set => _data = value;
    }

    public DragDropEffects Effects { get => _effect; set => _effect = value; }

    /// <summary>
    /// DataType records the compile-time T, so SetData&lt;object&gt;(text) records object rather
    /// than string.
    /// </summary>
    public void SetData<T>(T data, DragDropEffects effect)
    {
        this.Data = data;
        this.DataType = typeof(T);
        this.Effects = effect;
    }

    public DragRequestEventArgs(object dataContext)
    {
        Source = dataContext;
    }
}
