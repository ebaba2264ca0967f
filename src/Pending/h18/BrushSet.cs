// Pending (src/Controls/Specialized/ColoredTextBlockPresenter.cs waits for AppHost.Theme): the smallest copy of the
// brush sets the editor highlight layers read. Delete this file when ColoredTextBlockPresenter.cs is in the build.
using System;
using System.Linq;
using System.Windows.Media;

public class BrushSet
{
    public readonly BrushPair[] Slots;

    public BrushSet(Type type, int arraySize)
    {
        Slots = new BrushPair[arraySize];
    }

    public struct BrushPair
    {
        public readonly Brush Foreground, Background;

        public BrushPair(Brush brush, Brush background)
        {
            Foreground = brush;
            Background = background;
        }

        public Brush uqd => Background;
    }
}

public class EnumBrushSet<T> : BrushSet where T : struct, Enum
{
    public EnumBrushSet() : base(typeof(T), typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(_ => Convert.ToInt32(_.GetValue(null))).Max() + 1) { }

    public BrushPair GetPair(T key)
    {
        int i = Convert.ToInt32(key);
        return i >= 0 && i < Slots.Length ? Slots[i] : default(BrushPair);
    }
}
