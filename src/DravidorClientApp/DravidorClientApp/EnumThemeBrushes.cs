/*
 * Exposes a foreground and a background color for each public constant of the enum T as a tree of
 * named items, and keeps the chosen colors as solid brushes in a brush table indexed by enum
 * value. The constructor creates one table slot and one theme entry per constant. Each entry's two
 * brush children read and write that slot through the owner's table.
 */
using System.Windows.Media;
using System.Collections.Generic;
using System.Reflection;
using System;

internal class EnumThemeBrushes<T> : NodeBase2 where T : struct, System.Enum
{
    public readonly EnumBrushSet<T> table;

    private readonly ThemeEntry[] entries;

    public
    EnumThemeBrushes()
    {
        var  fields = typeof(T).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        table = new EnumBrushSet<T>();
        entries = new ThemeEntry[table.Slots.Length];
        foreach (var field in fields)
        {
            // Each constant's numeric value is used directly as the index into both arrays, so it
            // must lie between zero and the slot count minus one. A duplicate value replaces the
            // earlier entry and resets its slot.
            var index = Convert.ToInt32(field.GetValue(null));
            entries[index]        = new ThemeEntry(this, index, field.Name);
            // Every slot starts with no brushes, which the Value getter reads back as
            // default(Color).
            table.Slots[index] = new BrushSet.BrushPair(null, null);
        }
    }

    public override IEnumerable<INamedItem>
    GetChildren() => entries;

    private class ThemeEntry : INodeContainer, INamedItem
    {
        private readonly string name;

        private EnumThemeBrushes<T> owner;

        private int index;

        private BrushEntry[] brushes;

        public
        ThemeEntry(EnumThemeBrushes<T> owner, int index, string name)
        {
            this.owner = owner;
            this.index = index;
            // The foreground child comes first, so GetChildren yields Foreground then Background.
            brushes = new[]
            {
                new BrushEntry(this, true), new BrushEntry(this, false)
            };
            this.name = name;
        }

        public
        string
        Name => name;

        public IEnumerable<INamedItem>
        GetChildren() => brushes;

        private class BrushEntry : IValueHolder2<Color>, IComponentModel, INamedItem
        {
            private readonly string name;

            private EnumThemeBrushes<T>.ThemeEntry theme;

            private bool isForeground;

            public BrushEntry(EnumThemeBrushes<T>.ThemeEntry theme, bool isForeground)
            {
                this.theme   =  theme;
                this.isForeground = isForeground;
                name =  isForeground ? "Foreground" : "Background";
            }

            public
            Color
            Value
            {
                get
                {
                    var  pair = theme.owner.table.Slots[theme.index];
                    // A null brush, or one that is not a SolidColorBrush, reads as default(Color).
                    return (isForeground ? pair.Foreground : pair.Background) is SolidColorBrush brush ? brush.Color : default;
                }
                set
                {
                    // Setting default(Color) stores null instead of a brush, so the value reads
                    // back unchanged. The rebuilt pair is then assigned back into the slot.
                    var brush = value == default ? null : new SolidColorBrush(value);
                    if (isForeground)
                        theme.owner.table.Slots[theme.index] = theme.owner.table.Slots[theme.index].WithForeground(brush);
                    else
                        theme.owner.table.Slots[theme.index] = theme.owner.table.Slots[theme.index].WithBackground(brush);
                }
            }

            public
            string
            Name => name;
        }
    }
}
