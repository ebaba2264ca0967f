/*
 * Code-behind for a label that pairs a rule-based image with text. The label shows the explicit
 * Text when it is set, otherwise the Text of the rule last reported through
 * img_ActiveMappingChanged. ConditionalDataTemplate and its collection let the template-choosing
 * controls pick a template by the runtime type of the item.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	/// <summary>
	/// Interaction logic for RuleBasedLabel.xaml
	/// </summary>
	[ContentProperty("Rules")]
	public partial class RuleBasedLabel : UserControl
	{
		public static readonly TypedDependencyProperty<object> ValueProperty = PropertyRegistrar<object>.Register2<RuleBasedLabel>("Value", null, RenderOptions2.None);

		public object Value
		{
			get { return ValueProperty.GetValue(this); }
			set { ValueProperty.SetValue(this, value); }
		}
		public static readonly TypedDependencyProperty<string> TextProperty = PropertyRegistrar<string>.Register2<RuleBasedLabel>("Text", null, RenderOptions2.None);

		public string Text
		{
			get { return TextProperty.GetValue(this); }
			set { TextProperty.SetValue(this, value); }
		}
        public static readonly TypedDependencyProperty<IRuleLookup> RulesProperty = PropertyRegistrar<IRuleLookup>.Register2<RuleBasedLabel>("Rules", null, RenderOptions2.None);

        public IRuleLookup Rules
        {
            get => RulesProperty.GetValue(this);
            set => RulesProperty.SetValue(this, value);
        }

        private PresentationRule _ActiveMapping;

		/// <summary>
		/// Takes the rule reported by an ActiveMappingChanged event and refreshes the text, so the
		/// label follows whichever rule the image chose.
		/// </summary>
		private void img_ActiveMappingChanged(object sender, PresentationRuleEventArgs e)
		{
			_ActiveMapping = e.Rule;
			UpdateText();
		}

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);
            if (TextProperty.Matches(args.Property))
                UpdateText();
        }

        private void UpdateText()
        {
            // An explicit Text wins over the rule text even when it is empty; only null falls
            // back.
            txt.Text = Text ?? _ActiveMapping?.Text;
        }

        public static readonly TypedDependencyProperty<Thickness> ImageMarginProperty = PropertyRegistrar<Thickness>.Register2<RuleBasedLabel>("ImageMargin", new Thickness(0, 0, 5, 0), RenderOptions2.None);
        public Thickness ImageMargin
        {
            get { return ImageMarginProperty.GetValue(this); }
            set { ImageMarginProperty.SetValue(this, value); }
        }

        public static readonly TypedDependencyProperty<double> ImageSizeProperty = PropertyRegistrar<double>.Register2<RuleBasedLabel>("ImageSize", 16.0, RenderOptions2.None);
        public double ImageSize { get { return ImageSizeProperty.GetValue(this); } set { ImageSizeProperty.SetValue(this, value); } }

        public RuleBasedLabel()
        {
            InitializeComponent();
        }
	}

    public class ConditionalDataTemplate : DataTemplate
    {
        /// <summary>
        /// A DataType that is null or is not a Type matches any item, null included. Otherwise the
        /// item must be non-null and of that type or a derived one; for example, a template for
        /// Stream matches a MemoryStream.
        /// </summary>
        public bool IsMatch(object value)
        {
            Type type = DataType as Type;
            if (type == null)
                return true;

            if (value != null && type.IsAssignableFrom(value.GetType()))
                return true;
            return false;
        }
    }

    public class ConditionalDataTemplateCollection : List<ConditionalDataTemplate>
    {
    }
}
