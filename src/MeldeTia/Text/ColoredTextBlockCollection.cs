using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeTia.Text
{
    /// <summary>A piece of text drawn with one type (a value of the collection's <see cref="ColoredTextBlockCollection.TypeEnum"/>) and style.</summary>
    public class ColoredTextBlock
    {
        public readonly string Text;
        public readonly int Type;
        public readonly int Style;

        public ColoredTextBlock(string text, int type = 0, int style = 0)
        {
            Text = text;
            Type = type;
            Style = style;
        }

        public override string ToString() => Type == 0 ? Text : $"[{Text}]";
    }

    /// <summary>A line of text split into colored blocks. <see cref="TypeEnum"/> is the enum type whose values the blocks' <see cref="ColoredTextBlock.Type"/> hold.</summary>
    public class ColoredTextBlockCollection
    {
        public readonly ColoredTextBlock[] Blocks;
        public readonly Type TypeEnum;

        public ColoredTextBlockCollection(Type typeEnum, IEnumerable<ColoredTextBlock> blocks)
        {
            TypeEnum = typeEnum;
            Blocks = blocks?.ToArray() ?? new ColoredTextBlock[0];
        }

        public static ColoredTextBlockCollection MakeSimple(string text) => new ColoredTextBlockCollection(null, new[] { new ColoredTextBlock(text) });

        /// <summary>
        /// Splits <paramref name="text"/> into blocks, giving each occurrence of <paramref name="filter"/> the type <paramref name="value"/>.
        /// Returns null if the filter does not occur in the text.
        /// </summary>
        public static ColoredTextBlockCollection HighlightAll(string text, string filter, StringComparison comparison, Type type, int value, string prefix = null)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(filter))
                return null;

            var blocks = new List<ColoredTextBlock>();
            if (!string.IsNullOrEmpty(prefix))
                blocks.Add(new ColoredTextBlock(prefix));

            int start = 0;
            for (int index = text.IndexOf(filter, comparison); index != -1; index = text.IndexOf(filter, start, comparison))
            {
                if (index > start)
                    blocks.Add(new ColoredTextBlock(text.Substring(start, index - start)));
                blocks.Add(new ColoredTextBlock(text.Substring(index, filter.Length), value));
                start = index + filter.Length;
                if (start >= text.Length)
                    break;
            }

            if (start == 0)
                return null;
            if (start < text.Length)
                blocks.Add(new ColoredTextBlock(text.Substring(start)));
            return new ColoredTextBlockCollection(type, blocks);
        }

        public static ColoredTextBlockCollection HighlightAll<T>(string text, string filter, StringComparison comparison, T style, string prefix, string suffix) where T : Enum
        {
            var result = HighlightAll(text, filter, comparison, typeof(T), Convert.ToInt32(style), prefix);
            if (result == null || string.IsNullOrEmpty(suffix))
                return result;
            return new ColoredTextBlockCollection(result.TypeEnum, result.Blocks.Append(new ColoredTextBlock(suffix)));
        }

        public override string ToString() => string.Concat(Blocks.Select(b => b.Text));
    }
}
