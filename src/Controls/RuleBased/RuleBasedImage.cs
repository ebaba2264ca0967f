/*
 * Shows an image, a tooltip and an optional animation for an arbitrary Value by looking the value
 * up in a rule table. UpdateActiveMapping is the hub: changes to Value or Rules run it, and so
 * does the first IsVisible change. It resolves the rule, refreshes Source and ToolTip through
 * UpdateSource, restarts the animation timer and raises ActiveMappingChanged. Explicit Rules take
 * precedence; otherwise the table comes from the AppHost found for this element and is cached per
 * runtime type of the value. Each timer tick calls UpdateSource again, which advances one frame.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    [ContentProperty("Rules")]
    public class RuleBasedImage : Image
    {
        public static readonly TypedDependencyProperty<IRuleLookup> RulesProperty = PropertyRegistrar<IRuleLookup>.Register2<RuleBasedImage>("Rules", null, RenderOptions2.None);
        private bool _CollapseWhenEmpty;

        static RuleBasedImage()
        {
            // The image defaults to 16 by 16 for this type unless Width or Height is set.
            WidthProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(RuleBasedImage), new FrameworkPropertyMetadata(16.0));
        }

        public IRuleLookup Rules
        {
            get => RulesProperty.GetValue(this);
            set => RulesProperty.SetValue(this, value);
        }

        /// <summary>
        /// Setting this runs UpdateSource at once, so Visibility follows the new choice
        /// immediately.
        /// </summary>
        public bool CollapseWhenEmpty
        {
            get => _CollapseWhenEmpty;
            set
            {
                _CollapseWhenEmpty = value;
                UpdateSource();
            }
        }

        public static readonly TypedDependencyProperty<object> ValueProperty = PropertyRegistrar<object>.Register2<RuleBasedImage>("Value", null, RenderOptions2.None);

        public object Value
        {
            get { return ValueProperty.GetValue(this); }
            set { ValueProperty.SetValue(this, value); }
        }

        /// <summary>
        /// The implicit table and the runtime type it was fetched for; a later value of the same
        /// type reuses it instead of asking the host again.
        /// </summary>
        private IRuleLookup _ImplicitRules;
        private System.Type _ImplicitRuleKey;

        private void UpdateActiveMapping(object newValue)
        {
            var oldMapping = _ActiveMapping;

            var rules = _ExplicitRules;
            // With no explicit rules and no host yet, or with a null value, rules stays null and
            // the active rule becomes null.
            if (rules == null && _Service != null)
            {
                if (newValue != null)
                {
                    var type = newValue.GetType();
                    if (type == _ImplicitRuleKey)
                        rules = _ImplicitRules;
                    else
                    {
                        rules = _ImplicitRules = _Service.Views;
                        _ImplicitRuleKey = type;
                    }
                }
            }
            _ActiveMapping = rules?.LookupRule(newValue);
            // The frame is reset to -1 because UpdateSource pre-increments, so a new rule starts
            // on frame 0.
            if (oldMapping != _ActiveMapping)
                _AnimationFrame = -1;
            UpdateSource();
            UpdateTimer();
            ActiveMappingChanged?.Invoke(this, new PresentationRuleEventArgs(_ActiveMapping));
        }

        public event EventHandler<PresentationRuleEventArgs> ActiveMappingChanged;

        void UpdateSource()
        {
            var anim = _ActiveMapping?.Animation;
            if (anim != null && !anim.Images.IsNullOrEmpty())
            {
                // Wraps around: with three frames the index runs 0, 1, 2, 0.
                if (++_AnimationFrame >= anim.Images.Count)
                    _AnimationFrame = 0;
                Source = anim.Images[_AnimationFrame];
            }
            else
                Source = _ActiveMapping?.Image;
            ToolTip = _ActiveMapping?.Text;
            // Collapses the image whenever no source resolved, for example when the value has no
            // matching rule.
            if (CollapseWhenEmpty)
                Visibility = Source != null ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            if (ValueProperty.Matches(args.Property))
                UpdateActiveMapping(args.NewValue);
            else if (IsVisibleProperty == args.Property)
                OnVisibilityChanged();
            else if (RulesProperty.Matches(args.Property))
            {
                _ExplicitRules = args.NewValue as IRuleLookup;
                UpdateActiveMapping(Value);
            }

            base.OnPropertyChanged(args);
        }

        /// <summary>
        /// The host is looked up only once, on the first visibility change while no explicit rules
        /// are set, and the mapping is then recomputed with it.
        /// </summary>
        private void OnVisibilityChanged()
        {
            _IsActuallyVisible = IsVisible;
            if (_ExplicitRules == null && _Service == null)
            {
                _Service = AppHost.FindHost(this, false);
                UpdateActiveMapping(Value);
            }

            UpdateTimer();
        }

        private void UpdateTimer()
        {
            // Any running timer is stopped and dropped first, so each call leaves at most one
            // timer, and none while hidden or when the rule has no animation.
            if (_Timer != null)
            {
                _Timer.IsEnabled = false;
                _Timer = null;
            }

            if (_IsActuallyVisible && _ActiveMapping?.Animation != null)
                _Timer = new DispatcherIntervalTimer(200, UpdateTimer_Tick, true, null);
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            UpdateSource();
        }

        private bool _IsActuallyVisible;
        private PresentationRule _ActiveMapping;
        private DispatcherTimer _Timer;
        private int _AnimationFrame;
        private IRuleLookup _ExplicitRules;
        private AppHost _Service;
    }
}

public class PresentationRuleEventArgs : EventArgs
{
    public readonly Dravidor.GUI.Portable.Controls.RuleBased.PresentationRule Rule;

    public PresentationRuleEventArgs(Dravidor.GUI.Portable.Controls.RuleBased.PresentationRule mapping)
    {
        Rule = mapping;
    }
}
