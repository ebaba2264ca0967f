/*
 * Draws a row of differently colored text spans on one line without child elements.
 * MeasureOverride turns the Blocks collection into FormattedText objects placed left to right and
 * stores them in _Blocks. OnRender then paints each span's background and text from that list, so
 * rendering depends on a preceding measure pass. Brushes come first from the explicit Brushes and
 * SimpleBrushes, then from the theme registration the AppHost holds for the collection's TypeEnum,
 * and last from the control's own Foreground and Background. BrushSet, EnumBrushSet and
 * TextStyleSet are lookup tables indexed by a span's type and style numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using MeldeTia.Text;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
    public class ColoredTextBlockPresenter : Control
    {
        public static readonly TypedDependencyProperty<ColoredTextBlockCollection> BlocksProperty = PropertyRegistrar<ColoredTextBlockCollection>.Register2<ColoredTextBlockPresenter>("Blocks", null, RenderOptions2.Subpixel | RenderOptions2.Hinting);

        public static readonly TypedDependencyProperty<BrushSet> BrushesProperty = PropertyRegistrar<BrushSet>.Register2<ColoredTextBlockPresenter>("Brushes", null, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<IBrushProvider> SimpleBrushesProperty = PropertyRegistrar<IBrushProvider>.Register2<ColoredTextBlockPresenter>("SimpleBrushes", null, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<TextStyleSet> StylesProperty = PropertyRegistrar<TextStyleSet>.Register2<ColoredTextBlockPresenter>("Styles", null, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<string> FallbackTextProperty = PropertyRegistrar<string>.Register2<ColoredTextBlockPresenter>("FallbackText", null, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<bool> IsSelectedProperty = PropertyRegistrar<bool>.Register2<ColoredTextBlockPresenter>("IsSelected", false, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<bool> IsStrikethroughProperty = PropertyRegistrar<bool>.Register2<ColoredTextBlockPresenter>("IsStrikethrough", false, RenderOptions2.Subpixel | RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<Brush> SelectionBackgroundProperty = PropertyRegistrar<Brush>.Register2<ColoredTextBlockPresenter>("SelectionBackground", null, RenderOptions2.Hinting);
        public static readonly TypedDependencyProperty<Brush> SelectionForegroundProperty = PropertyRegistrar<Brush>.Register2<ColoredTextBlockPresenter>("SelectionForeground", null, RenderOptions2.None);

        public ColoredTextBlockPresenter()
        {
            Focusable = false;
        }

        public ColoredTextBlockCollection Blocks {
            get { return BlocksProperty.GetValue(this); }
            set { BlocksProperty.SetValue(this, value); }
        }

        public BrushSet Brushes
        {
            get { return BrushesProperty.GetValue(this); }
            set { BrushesProperty.SetValue(this, value); }
        }

        public IBrushProvider SimpleBrushes
        {
            get { return SimpleBrushesProperty.GetValue(this); }
            set { SimpleBrushesProperty.SetValue(this, value); }
        }

        public TextStyleSet Styles
        {
            get { return StylesProperty.GetValue(this); }
            set { StylesProperty.SetValue(this, value); }
        }

        public string FallbackText
        {
            get { return FallbackTextProperty.GetValue(this); }
            set { FallbackTextProperty.SetValue(this, value); }
        }

        public bool IsSelected
        {
            get { return IsSelectedProperty.GetValue(this); }
            set { IsSelectedProperty.SetValue(this, value); }
        }

        public bool IsStrikethrough
        {
            get { return IsStrikethroughProperty.GetValue(this); }
            set { IsStrikethroughProperty.SetValue(this, value); }
        }

        public Brush SelectionBackground
        {
            get { return SelectionBackgroundProperty.GetValue(this); }
            set { SelectionBackgroundProperty.SetValue(this, value); }
        }

        public Brush SelectionForeground
        {
            get { return SelectionForegroundProperty.GetValue(this); }
            set { SelectionForegroundProperty.SetValue(this, value); }
        }

        /// <summary>
        /// The layout result, rebuilt on every measure and read by OnRender; each entry keeps its
        /// formatted text, background and position.
        /// </summary>
        private readonly List<PlacedText> _Blocks = new List<PlacedText>();

        /// <summary>
        /// Registration built from the Brushes and SimpleBrushes properties. When it is not
        /// complete, the theme's registration for the block type is used instead and cached in the
        /// two fields below.
        /// </summary>
        private ThemeManager.Registration _FixedBrushes;
        private ThemeManager.Registration _LastKnownImplicitBrushes;
        private Type _LastKnownType;
        /// <summary>
        /// Copies of Styles and IsSelected, updated in OnPropertyChanged; CreatePlacedText reads
        /// these rather than the properties.
        /// </summary>
        private TextStyleSet _Styles;
        private bool _IsSelected;
        private AppHost _Service;

        protected override Size MeasureOverride(Size constraint)
        {
            _Blocks.Clear();
                
            var items = Blocks?.Blocks;
            var type = Blocks?.TypeEnum;
                
            // Without block items, FallbackText is laid out as a single span of type 0 and style 0
            // at x 0; with no fallback either, the base measure applies.
            if (items == null)
            {
                var fb = FallbackText;
                if (fb != null)
                {
                    var sheet = CreatePlacedText(type, fb, 0, 0, 0);
                    _Blocks.Add(sheet);
                    return new Size(Math.Ceiling(sheet.Text.Width), Math.Ceiling(sheet.Text.Height));
                }


                return base.MeasureOverride(constraint);
            }


            double totalWidth = 0;
            double maxHeight = 0;
                
            foreach (var item in items)
            {
                var sheet = CreatePlacedText(type, item.Text ?? "", item.Type, item.Style,  totalWidth);
                // Spans sit edge to edge: each x is the sum of the earlier rounded-up widths,
                // trailing spaces included, so a span ending in a space keeps its gap.
                totalWidth += Math.Ceiling(sheet.Text.WidthIncludingTrailingWhitespace);
                _Blocks.Add(sheet);
                maxHeight = Math.Max(maxHeight, Math.Ceiling(sheet.Text.Height));
            }
                
            // Centers each span vertically against the tallest one. For heights 14 and 18.2,
            // maxHeight is 19 and the shorter span gets Y = Math.Round(2.5) = 2, since ties round
            // to even.
            foreach (var sheet in _Blocks)
                sheet.Y = Math.Round((maxHeight - sheet.Text.Height) / 2);

            return new Size(totalWidth, maxHeight);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var height = ActualHeight;
            // An exception while drawing ends the loop for the remaining spans and is not passed
            // on.
            try
            {
                foreach (var patch in _Blocks)
                {
                    // The background fills the full control height, not just the text height, so
                    // adjacent spans form continuous bands.
                    if (patch.Background != null)
                        drawingContext.DrawRectangle(patch.Background, null, new Rect(patch.X,patch.Y,Math.Ceiling(patch.Text.WidthIncludingTrailingWhitespace),height));
                    
                    // Only a span with positive transparency pushes an opacity, and the disposable
                    // pops it after drawing. A null resource in using is skipped, so pushes and
                    // pops stay balanced.
                    IDisposable _ = null;
                    if (patch.Transparency > 0)
                    {
                        drawingContext.PushOpacity(1-patch.Transparency);
                        _ = new ActionDisposable(() => drawingContext.Pop());
                    }

                    using (_)
                        drawingContext.DrawText(patch.Text, new Point(patch.X, patch.Y));
                }
            }
            catch
            {
            }

        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Brush changes go straight into the fixed registration and force a new measure,
            // because brushes are baked into the FormattedText built there.
            if (BrushesProperty.Matches(e.Property))
            {
                _FixedBrushes.Token = e.NewValue as BrushSet;
                InvalidateVisual();
                InvalidateMeasure();
            }
            else if (SimpleBrushesProperty.Matches(e.Property))
            {
                _FixedBrushes.Collection = e.NewValue as IBrushProvider;
                InvalidateVisual();
                InvalidateMeasure();
            }
            else if (e.Property == Control.ForegroundProperty)
            {
                InvalidateVisual();
                InvalidateMeasure();
            }
            else if (StylesProperty.Matches(e.Property))
                _Styles = e.NewValue as TextStyleSet;
            else if (IsSelectedProperty.Matches(e.Property))
                _IsSelected = IsSelected;
        }

        private FormattedText CreateFormattedText(string text, Brush brush, TextStyleSet.TextStyle stylePair)
        {
            // A default TextStyle has no typeface and no size, so the span falls back to the
            // control's font family, style, weight, stretch and size.
            var typeface = stylePair.Typeface ?? new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var formattedText = new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight, typeface, stylePair.FontSize ?? FontSize, brush);
            // Strikethrough applies to every span alike.
            if (IsStrikethrough)
                formattedText.SetTextDecorations(TextDecorations.Strikethrough);
            return formattedText; 
        }
        
        private PlacedText CreatePlacedText(Type type, string text, int spanType, int spanStyle, double relativeXPos)
        {
            // Brush lookup order: the fixed brushes when they are complete; otherwise the theme
            // registration for the block type, fetched once per type and reused while the type
            // stays the same.
            var brushSet = _FixedBrushes;
            if(!brushSet.IsComplete)
            {
                if (_LastKnownType == type)
                    brushSet = _LastKnownImplicitBrushes;
                else
                {
                    // The host is searched for once and kept; without a host, the registration is
                    // its default value.
                    if (_Service == null)
                        _Service = AppHost.FindHost(this, false);
                    brushSet = _LastKnownImplicitBrushes = _Service?.Theme.GetRegistration(type) ?? default(ThemeManager.Registration);
                    _LastKnownType = type;
                }
            }

            BrushSet.BrushPair selectedBrushes;

            // Selection overrides the span type: SelectionForeground and SelectionBackground win,
            // then the registration's selected pair. Without selection, the Token's slot for
            // spanType is used, then the Collection's brush for that type with no background, then
            // an empty pair.
            if (_IsSelected)
                selectedBrushes = new BrushSet.BrushPair(SelectionForeground ?? brushSet.Token?.SelectedBrushes.Foreground, SelectionBackground ?? brushSet.Token?.SelectedBrushes.Background);
            else if (brushSet.Token != null)
                selectedBrushes = brushSet.Token.Slots.TryGet(spanType);
            else if (brushSet.Collection != null)
                selectedBrushes = new BrushSet.BrushPair(brushSet.Collection?.GetBrush(spanType), null);
            else
                selectedBrushes = new BrushSet.BrushPair();

            // Any brush still null falls back to the control's Foreground or Background, and the
            // pair's transparency carries over to the span.
            return new PlacedText(CreateFormattedText(text, selectedBrushes.Foreground ?? Foreground, _Styles?.Entries?.TryGet(spanStyle) ?? default(TextStyleSet.TextStyle)),
            selectedBrushes.Background ?? Background, relativeXPos, selectedBrushes.Transparency);
        }
        
        /// <summary>
        /// One measured span: X is set at creation, and Y is set after all spans are measured.
        /// </summary>
        private class PlacedText
        {
            public readonly FormattedText Text;
            public readonly Brush Background;
            public double X, Y;
            public readonly double Transparency;

            public PlacedText(FormattedText text, Brush background, double xpos, double transparency = 0)
            {
                Text = text;
                Background = background;
                X = xpos;
                Transparency = transparency;
            }
        }
    }
}

public class BrushSet
{
    /// <summary>
    /// Brush pairs indexed by span type number; SelectedBrushes applies to selected content.
    /// </summary>
    public readonly BrushPair[] Slots;
    public BrushPair SelectedBrushes;
    [SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Externally used property")]
    public readonly Type KeyType;
    
    public BrushSet(Type type, int arraySize)
    {
        KeyType = type;
        Slots = new BrushPair[arraySize];
    }

    
    public struct BrushPair
    {
        public readonly Brush Foreground, Background;
        public double Transparency;

        public BrushPair(Brush brush, Brush background)
        {
            Foreground = brush;
            Background = background;
            Transparency = 0;
        }

        /// <summary>
        /// The constructor resets Transparency to 0, so these copy it back explicitly.
        /// </summary>
        public BrushPair WithForeground(Brush brush) => new BrushPair(brush, Background) {Transparency = Transparency};
        public BrushPair WithBackground(Brush b) => new BrushPair(Foreground, b) { Transparency = Transparency };
    }
}

public class EnumBrushSet<T> : BrushSet where T : struct, Enum
{
    /// <summary>
    /// Sizes the slots by the largest enum value, so any member can index directly; for example,
    /// members 0, 1 and 4 give 5 slots. An enum with no members makes Max throw.
    /// </summary>
    public EnumBrushSet() : base(typeof(T), GetMaxValue() + 1) { }
    private static int GetMaxValue()
    {
        return typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(_ => Convert.ToInt32(_.GetValue(null))).Max();
    }
    
    /// <summary>
    /// Converts the key to its integer value and uses that as the slot index.
    /// </summary>
    public BrushPair GetPair(T key) => Slots.TryGet(Convert.ToInt32(key));
}

public class TextStyleSet
{
    public readonly Type TargetType;
    /// <summary>
    /// Styles indexed by span style number.
    /// </summary>
    public readonly TextStyle[] Entries;
    
    public TextStyleSet(Type type, params TextStyle[] styles)
    {
        TargetType = type;
        Entries = styles;
    }
    public struct TextStyle
    {
        public Typeface Typeface;
        /// <summary>
        /// Null means the control's FontSize is used.
        /// </summary>
        public double? FontSize;

        public TextStyle(Typeface typeface, double fontSize)
        {
            Typeface = typeface;
            FontSize = fontSize;
        }
    }
}


[ContentProperty("DataTemplates")]
public class ConditionalContentPresenter : ContentPresenter
{
    /// <summary>
    /// Template list walked in order by the selector below, with the same first-match rule as
    /// RuleBasedContentControl, here for a ContentPresenter.
    /// </summary>
    private Dravidor.GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection _DataTemplates = new Dravidor.GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection();

    private class TemplateSelector : DataTemplateSelector
    {
        private ConditionalContentPresenter _Presenter;

        public TemplateSelector(ConditionalContentPresenter presenter)
        {
            _Presenter = presenter;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            foreach (Dravidor.GUI.Portable.Controls.RuleBased.ConditionalDataTemplate template in _Presenter.DataTemplates)
                if (template.IsMatch(item))
                    return template;
            return base.SelectTemplate(item, container);
        }
    }

    public ConditionalContentPresenter()
    {
        ContentTemplateSelector = new TemplateSelector(this);
    }

    [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
    public Dravidor.GUI.Portable.Controls.RuleBased.ConditionalDataTemplateCollection DataTemplates
    {
        get { return _DataTemplates; }
        set { _DataTemplates = value; }
    }
}
