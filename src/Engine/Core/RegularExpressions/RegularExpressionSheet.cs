/*
 * Models a sheet that XmlSerializer can read and write, holding schemas and a tree of items. Items
 * are single regex rules, groups of nested items, or fixed-layout rule sets. A rule maps regex
 * group indexes to field names through FieldMapping.
 */
using MeldeTia.Tools;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace ZalmeZa.RegularExpressions
{
    public class RegularExpressionSheet
    {
        public RegularExpressionSchema[] Schemas;
        public Item[] Items;

        public struct FieldMapping
        {
            public string Field;
            public int GroupIndex;

            public FieldMapping ShallowClone()
            {
                // Boxes the struct and unboxes a copy, which matches a plain assignment for a
                // string and an int.
                return (FieldMapping)this.MemberwiseClone();
            }
            public override string ToString()
            {
                return string.Format("{0} => {1}", GroupIndex, Field);
            }
        }

        /// <summary>
        /// Lists the concrete subclasses so XmlSerializer can round-trip Item arrays such as Items
        /// and Children with their real types.
        /// </summary>
        [XmlInclude(typeof(Rule))]
        [XmlInclude(typeof(RuleGroup))]
        [XmlInclude(typeof(FixedRuleSet))]
        public abstract class Item
        {
            public string Name;
        }

        public class FixedRuleSet : Item
        {
            public string FixedLayout;
            public Rule[] Rules;
            public string[] TestLines;
            public bool IsEnabled = true;
        }

        public class Rule : Item
        {
            public string SchemaID;
            public string TriggerChar;
            public string Triggers;
            public string RegularExpression;
            public FieldMapping[] Mappings;
            public string[] TestLines;

            public Regex CreateRegex()
            {
                if (RegularExpression != null)
                {
                    // Each call builds a new compiled Regex, which is slow to construct, so
                    // callers should keep it; an invalid pattern throws.
                    return new Regex(RegularExpression, RegexOptions.Compiled);
                }
                return null;
            }
            public Rule ShallowClone()
            {
                // The copy shares the Mappings and TestLines arrays with the original.
                return (Rule)this.MemberwiseClone();
            }

            public bool IsEnabled = true;
        }

        public class RuleGroup : Item
        {
            /// <summary>
            /// Children may hold further groups, so items nest to any depth.
            /// </summary>
            public Item[] Children;
        }
    }
}
