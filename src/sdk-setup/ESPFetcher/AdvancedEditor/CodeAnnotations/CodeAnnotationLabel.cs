/*
 * Implements an inline annotation label shown with an editor line, together with the models that
 * place it and the popups it opens. ModelBase tracks a line's annotation sources and requests a
 * fresh layout when a change in their links makes the current element the wrong kind. ModelImpl
 * wraps each link, sizes the label and positions it in two steps, ArrangeOnLayer followed by
 * PerformFinalAdjustments. A click on a link button goes to the link itself. An activated link
 * hands its content back, and the label shows it either as a popup from the widget factory or as a
 * menu built by ContextMenuBuilder.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor.Interfaces;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public partial class CodeAnnotationLabel : UserControl
    {
        /// <summary>
        /// Shared base for the label model and the placeholder; each subclass decides through
        /// IsIrrelevant whether a change in links means the element must be rebuilt.
        /// </summary>
        public abstract class ModelBase : NotifyingModel, IEditorElement, ILayoutElement
        {
            protected IAnnotationSource[] _Tags;
            private readonly ILayoutInvalidator _Rebuilder;
            public abstract Severity LayoutKind { get; }
            public IControlsLayer Destination { get; }
            public abstract UIElement Control { get; }
            public IAnnotationSource[] Tags
            {
                get { return _Tags; }
                set
                {
                    // Returns early only when the same array instance, or null again, is assigned;
                    // a different array with equal contents still resubscribes and raises Tags.
                    if (value == _Tags && (value == null || Enumerable.SequenceEqual(_Tags, value)))
                        return;
                    // Handlers move from the old tags to the new ones, so each tag in the current
                    // array is subscribed once; a null array is treated as empty.
                    foreach (var oldTag in _Tags ?? new IAnnotationSource[0])
                        oldTag.Changed -= Tag_LinksChanged;
                    _Tags = value;
                    foreach (var tag in _Tags ?? new IAnnotationSource[0])
                        tag.Changed += Tag_LinksChanged;
                    RaisePropertyChanged("Tags");
                }
            }
            public ModelBase(ILayoutInvalidator rebuilder, IControlsLayer destination)
            {
                _Rebuilder = rebuilder;
                Destination = destination;
            }

            public abstract void ArrangeOnLayer(ILineView host, LayerClip bounds);
            /// <summary>
            /// Assigning null detaches the Changed handler from every tag.
            /// </summary>
            public virtual void OnRemovedFromEditor() { Tags = null; }
            public abstract Size Measure(Size availableSize);

            protected void Tag_LinksChanged(object sender, EventArgs e)
            {
                // hasLinks is true when any tag has a non-empty Links list and false when there
                // are no tags. Example: when a ModelImpl loses all its links, hasLinks is false,
                // IsIrrelevant returns true and the editor layout is invalidated.
                if (IsIrrelevant(Tags?.Any(c => !c.Links.IsNullOrEmpty()) ?? false))
                    _Rebuilder?.InvalidateEditorLayout();
            }
            protected abstract bool IsIrrelevant(bool hasLinks);
        }

        /// <summary>
        /// Model of a label that has clickable links; it creates and owns its CodeAnnotationLabel
        /// control and serves as the presentation context of each link.
        /// </summary>
        public class ModelImpl : ModelBase, ILayoutElement, ILayoutAdjuster, ICodeAnnotationPresentationContext
        {
            CodeAnnotationLabel _Label;
            LayerClip _PendingBounds;
            public readonly IWidgetFactory PresenterCreator;
            public ClickableLinkWrapper[] Links { get; private set; }
            /// <summary>
            /// A sequence equal to the current links leaves the wrappers untouched. Otherwise the
            /// old wrappers are disposed, which releases their event hooks and presentation
            /// context, before new ones are created.
            /// </summary>
            public void AttachLinks(IClickableCodeAnnotationLink[] links)
            {
                if (links != null && Links != null)
                {
                    if (links.SequenceEqual(Links.Select(c => c.Link)))
                        return;
                }

                foreach (var oldLink in Links ?? new ClickableLinkWrapper[0])
                    oldLink.Dispose();
                Links = links.ArraySelect(d => new ClickableLinkWrapper(this, d));
                RaisePropertyChanged("Links");
            }
            protected override bool IsIrrelevant(bool hasLinks) { return !hasLinks; }
            public ModelImpl(ILayoutInvalidator rebuilder, IControlsLayer destination, IWidgetFactory presenterCreator) : base(rebuilder, destination)
            {
                _Label = new CodeAnnotationLabel(this);
                PresenterCreator = presenterCreator;
            }
            /// <summary>
            /// Link text is 90 percent of the label font, so a FontSize of 12 gives 10.8.
            /// </summary>
            public double LinkFontSize { get { return _Label.FontSize * 0.9; } }
            public override UIElement Control { get { return _Label; } }

            public override Severity LayoutKind => Severity.Hint;

            public override void ArrangeOnLayer(ILineView host, LayerClip bounds)
            {
                // Only stores the bounds; they take effect in PerformFinalAdjustments, which must
                // therefore run after this call.
                _PendingBounds = bounds;
            }

            public override Size Measure(Size availableSize)
            {
                // Asks for zero width and a height of the font size plus 2, so a FontSize of 12
                // gives 0 by 14.
                return new Size(0, _Label.FontSize + 2);
            }

            public void PerformFinalAdjustments(ILineView line)
            {
                // The bounds are shrunk from the left by the offset of the line's first
                // non-whitespace text, truncated to int (32.7 becomes 32), so the label lines up
                // with the indented text; they are then applied to the label on the Destination
                // layer.
                var left = line.NonWhitespaceTextAreaRelativeToLine.Left;
                _PendingBounds.ShrinkLeft((int)left).ApplyTo(_Label, Destination);
            }

            internal void HandleClick(PortableKeyModifiers modifiers, ClickableLinkWrapper link)
            {
                link.Link.HandleClick(modifiers);
            }

            public void RaiseFontSizeChanged()
            {
                RaisePropertyChanged("LinkFontSize");
            }
            public override void OnRemovedFromEditor()
            {
                base.OnRemovedFromEditor();
                // Wrappers are disposed after the base clears the tags, and a null Links array is
                // tolerated; the array itself is kept.
                foreach (var link in Links.EnsureNotNull())
                    link.Dispose();
            }

            /// <summary>
            /// Binds one link to the label: it listens for the link's Activated event and registers
            /// the model as the link's presentation context, and Dispose undoes both.
            /// </summary>
            public class ClickableLinkWrapper : IClickableLinkWrapper, IDisposable
            {
                ModelImpl _ModelImpl;
                public IClickableCodeAnnotationLink Link { get; }
                /// <summary>
                /// True unless the link implements the highlight-hiding interface and sets
                /// HideHighlight.
                /// </summary>
                public bool HighlightLink { get { return !(Link as IClickableCodeAnnotationLinkWithHighlightHiding)?.HideHighlight ?? true; } }
                /// <summary>
                /// Set by LinkButton_Loaded and used to place a context menu relative to the button
                /// that shows this link.
                /// </summary>
                public Button PresentingButton { get; set; }
                public ClickableLinkWrapper(ModelImpl owner, IClickableCodeAnnotationLink link)
                {
                    _ModelImpl = owner;
                    Link = link;
                    if ((Link as IAnnotationNotifier) is IAnnotationNotifier pcal)
                        pcal.Activated += Link_PresentContent;
                    Link.PresentationContext = _ModelImpl;
                }

                private void Link_PresentContent(object sender, SelectionChangedEventArgs3 e)
                {
                    _ModelImpl._Label.PresentLinkContent(e, PresentingButton);
                }

                public void Dispose()
                {
                    if ((Link as IAnnotationNotifier) is IAnnotationNotifier pcal)
                        pcal.Activated -= Link_PresentContent;
                    Link.PresentationContext = null;
                }
            }
        }

        /// <summary>
        /// Kept alive by the handlers it registers, since no reference to it is stored. It marks
        /// the content highlighted, closes the popup when the content changes, and on close removes
        /// both handlers and the highlight.
        /// </summary>
        class PopupMonitor
        {
            private System.Windows.Controls.Primitives.Popup _MainPopup;
            IHighlightable _Content;
            public PopupMonitor(System.Windows.Controls.Primitives.Popup mainPopup, IHighlightable content)
            {
                _MainPopup = mainPopup;
                _Content = content;
                content.IsHighlighted = true;
                content.Changed += Content_RequestClose;
                _MainPopup.Closed += _MainPopup_Closed;
            }
            private void Content_RequestClose(object sender, EventArgs e)
            {
                _MainPopup.IsOpen = false;
            }

            private void _MainPopup_Closed(object sender, EventArgs e)
            {
                _MainPopup.Closed -= _MainPopup_Closed;
                _Content.Changed -= Content_RequestClose;
                _Content.IsHighlighted = false;
            }
        }

        public static readonly TypedDependencyProperty<Brush> NormalColorProperty = PropertyRegistrar<Brush>.Register2<CodeAnnotationLabel>("NormalColor", null, RenderOptions2.None);
        public static readonly TypedDependencyProperty<Brush> HoverColorProperty = PropertyRegistrar<Brush>.Register2<CodeAnnotationLabel>("HoverColor", null, RenderOptions2.None);
        public static readonly TypedDependencyProperty<Brush> PushedColorProperty = PropertyRegistrar<Brush>.Register2<CodeAnnotationLabel>("PushedColor", null, RenderOptions2.None);

        public Brush NormalColor { get { return NormalColorProperty.GetValue(this); } set { NormalColorProperty.SetValue(this, value); } }
        public Brush HoverColor { get { return HoverColorProperty.GetValue(this); } set { HoverColorProperty.SetValue(this, value); } }
        public Brush PushedColor { get { return PushedColorProperty.GetValue(this); } set { PushedColorProperty.SetValue(this, value); } }
        /// <summary>
        /// Font size changes are passed on to the model, so bindings to LinkFontSize are refreshed.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == FontSizeProperty)
                Model.RaiseFontSizeChanged();
        }
        public ModelImpl Model { get; }
        public CodeAnnotationLabel(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }
        /// <summary>
        /// Does nothing while the popup is already open. A widget from PresenterCreator takes
        /// precedence, and a ContextMenuSource is shown as a menu only when the factory returns
        /// null.
        /// </summary>
        private void PresentLinkContent(SelectionChangedEventArgs3 c, Button presentingButton)
        {
            if (!mainPopup.IsOpen)
            {
                var control = Model.PresenterCreator.Create(c.Source);
                if (control != null)
                {
                    popupContent.Content = control;
                    // The monitor ties the source's highlight and close request to this popup for
                    // as long as it stays open.
                    new PopupMonitor(mainPopup, c.Source);
                    mainPopup.StaysOpen = false;
                    mainPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Slide;
                    mainPopup.IsOpen = true;
                }
                else if (c.Source is ContextMenuSource menu)
                {
                    var wpfMenu = ContextMenuBuilder.BuildMenu(menu, AppHost.FindHost(this, false));
                    if (wpfMenu != null)
                    {
                        int offset = 0;
                        if (presentingButton != null)
                            offset = (int)(UIElementExtensions.TranslateTo(presentingButton, new System.Windows.Point(), this)?.X ?? 0);
                        wpfMenu.HorizontalOffset = offset;
                        wpfMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                        wpfMenu.VerticalOffset = ActualHeight;
                        wpfMenu.PlacementTarget = this;
                        wpfMenu.IsOpen = true;
                    }
                }
            }
        }

        private void Link_Clicked(object sender, RoutedEventArgs ea)
        {
            try
            {
                // With no host the click counts as having no modifiers, and any exception is
                // reported instead of escaping the event handler.
                var modifiers = AppHost.FindHost(this, false)?.Modifiers ?? PortableKeyModifiers.None;
                Model.HandleClick(modifiers, (sender as Button)?.DataContext as ModelImpl.ClickableLinkWrapper);
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }

        }

        /// <summary>
        /// Records which button presents each link once that button has loaded, so menus can be
        /// positioned relative to it.
        /// </summary>
        private void LinkButton_Loaded(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            if (b != null)
            {
                if (b.DataContext is ModelImpl.ClickableLinkWrapper link)
                    link.PresentingButton = b;
            }
        }
    }
}

/// <summary>
/// Turns an IItemsSource2 tree into a WPF ContextMenu; a null Items list gives an empty menu.
/// </summary>
public class ContextMenuBuilder
{
    public static System.Windows.Controls.ContextMenu BuildMenu(IItemsSource2 menu, AppHost context)
    {
        var ctx = new System.Windows.Controls.ContextMenu();
        foreach (var item in menu.Items ?? new INode[0])
            ctx.Items.Add(new ContextMenuItem(item, context));
        return ctx;
    }

    /// <summary>
    /// A node with a Children list, even an empty one, becomes a submenu with no click handler;
    /// only nodes without Children call Refresh when clicked.
    /// </summary>
    private class ContextMenuItem : System.Windows.Controls.MenuItem
    {
        INode _Item;
        public ContextMenuItem(INode item, AppHost ctx)
        {
            _Item = item;
            Header = _Item.Text;
            // The icon is looked up by the node's Value, and an explicit size sets both its width
            // and height.
            var icon = ctx.Views.GetIcon(_Item.Value);
            if (icon.HasSource)
            {
                var image = new Image() { Source = icon.Source };
                if (icon.SpecifiedSize.HasValue)
                    image.Width = image.Height = icon.SpecifiedSize.Value;
                Icon = image;
            }
            if (item.Children != null)
            {
                foreach (var child in item.Children)
                    Items.Add(new ContextMenuItem(child, ctx));
            }
            else
                Click += this_Click;
        }

        private void this_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure in Refresh is reported through AppHost instead of propagating out of
                // the click.
                _Item.Refresh();
            }
            catch (Exception ex)
            {
                AppHost.Report(this, ex);
            }
        }
    }
}
