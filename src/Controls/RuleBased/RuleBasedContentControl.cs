/*
 * Picks the content template of a ContentControl from a list declared as its content. A private
 * selector walks DataTemplates in order and returns the first ConditionalDataTemplate whose
 * IsMatch accepts the content, and falls back to the base selector when none does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    [ContentProperty("DataTemplates")]
    public class RuleBasedContentControl : ContentControl
    {
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public ConditionalDataTemplateCollection DataTemplates { get; set; } = new ConditionalDataTemplateCollection();

        public RuleBasedContentControl()
        {
            ContentTemplateSelector = new SimpleRuleBasedSelector(this);
        }

        private class SimpleRuleBasedSelector : DataTemplateSelector
        {
            public SimpleRuleBasedSelector(RuleBasedContentControl presenter)
            {
                _Presenter = presenter;
            }

            public override DataTemplate SelectTemplate(object item, DependencyObject container)
            {
                // Order matters: an entry without a type matches everything, so it shadows every
                // entry after it.
                foreach (ConditionalDataTemplate template in _Presenter.DataTemplates)
                    if (template.IsMatch(item))
                        return template;
                return base.SelectTemplate(item, container);
            }

            private RuleBasedContentControl _Presenter;
        }
    }
}
