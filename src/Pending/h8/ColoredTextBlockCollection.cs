// Pending (H2 owns MeldeTia.Text.ColoredTextBlockCollection): the members TextFragment.ToColoredBlocks uses.
using System;

namespace MeldeTia.Text
{
    public class ColoredTextBlock
    {
        public readonly string Text;
        public readonly int Style;

        public ColoredTextBlock(string text, int style = 0)
        {
            Text = text;
            Style = style;
        }
    }

    public class ColoredTextBlockCollection
    {
        public readonly Type TypeEnum;
        public readonly ColoredTextBlock[] Blocks;

        public ColoredTextBlockCollection(Type typeEnum, ColoredTextBlock[] blocks)
        {
            TypeEnum = typeEnum;
            Blocks = blocks;
        }

        public static ColoredTextBlockCollection MakeSimple(string text) => new ColoredTextBlockCollection(null, new[] { new ColoredTextBlock(text) });
    }
}
