/*
 * Draws a command glyph for Value as an outlined geometry scaled to the control's height.
 * ResolveGlyph asks the AppHost's command service for the presentation once and caches it until
 * Value changes. MeasureOverride and OnRender both go through ResolveGlyph, and any exception
 * yields an empty icon or the base behavior.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    public class RuleBasedGlyphPresenter : Control
    {
        public static readonly TypedDependencyProperty<object> ValueProperty = PropertyRegistrar<object>.Register2<RuleBasedGlyphPresenter>("Value", null, RenderOptions2.None);

        public object Value { get { return ValueProperty.GetValue(this); } set { ValueProperty.SetValue(this, value); } }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            if (ValueProperty.Matches(args.Property))
            {
                _CachedGlyph = null;
                InvalidateMeasure();
                InvalidateVisual();
            }
            else if (args.Property == ForegroundProperty)
                InvalidateVisual();
        }

        private AppHost _Service;
        private GeometryIcon? _CachedGlyph;

        /// <summary>
        /// The first call fixes the glyph; while a cached glyph exists, later sizes are not passed
        /// on.
        /// </summary>
        private GeometryIcon ResolveGlyph(int size)
        {
            try
            {
                if (_Service == null)
                    _Service = AppHost.FindHost(this, false);
                return _CachedGlyph ?? (_CachedGlyph = _Service?.Commands?.GetPresentation(Value, new CounterBlock { Count = size }) ?? default(GeometryIcon)).Value;
            }
            catch
            {
                return new GeometryIcon();
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            try
            {
                var size = 16;
                // Uses the available height when it lies between 0 and 1000, so an infinite
                // constraint keeps the default of 16.
                if (constraint.Height > 0 && constraint.Height < 1000)
                    size = (int) constraint.Height;
                var desc = ResolveGlyph(size);
                if (desc.Geometry != null)
                {
                    var s = desc.DrawingSize;
                    // Width follows the drawing's aspect ratio: a 24 by 16 drawing at size 32
                    // gives ratio 1.5 and width 48.
                    double ratio = s.Width / s.Height;
                    return new Size((int)Math.Round(size * ratio), size);
                }
            }
            catch
            {
            }
            return base.MeasureOverride(constraint);
        }

        protected override void OnRender(DrawingContext dc)
        {
            try
            {
                DoRender(dc, ActualHeight);
            }
            catch
            {
            }
            base.OnRender(dc);
        }

        private void DoRender(DrawingContext dc, double requestedHeight)
        {
            var glyph = ResolveGlyph((int)Math.Round(requestedHeight));
            if (glyph.Geometry != null)
            {
                // Draws outlines only: the geometry is stroked with a Foreground pen of width 1
                // and is not filled.
                dc.DrawGeometry(null, new Pen(Foreground, 1) { LineJoin = glyph.Join }, glyph.Geometry);
            }
        }
    }
}
