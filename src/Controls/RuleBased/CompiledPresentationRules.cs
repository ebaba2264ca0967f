/*
 * Holds the data for rule-based presentation: a PresentationRule pairs a string key with text, an
 * image or a frame animation, and EnumRuleCollection finds the first rule whose key equals a
 * value's string form. AnimatedImageCollection holds the frames that RuleBasedImage cycles
 * through.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    public class PresentationRule
    {
        /// <summary>
        /// Here, nulls and empty strings should be considered flags for any un-specified value
        /// </summary>
        public string Value { get; set; }
        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public int ForcedImageSize { get; set; }
        public AnimatedImageCollection Animation { get; set; }
    }

    public class EnumRuleCollection : List<PresentationRule>, IRuleLookup
    {
        public System.Type EnumType { get; set; }

        /// <summary>
        /// Uses ordinal equality, so a value whose text is Red matches only the key Red; a null
        /// value and a null key both count as empty, and among duplicate keys the first wins.
        /// </summary>
        public PresentationRule LookupRule(object value)
        {
            string v = value != null ? value.ToString() : null;
            if (v == null)
                v = "";
            
            return this.FirstOrDefault(_ => (_.Value ?? "") == v);
        }
    }

    public class AnimatedImageCollection
    {
        public int Interval { get; set; }
        public List<ImageSource> Images { get; set; } = new List<ImageSource>();
    }
}
