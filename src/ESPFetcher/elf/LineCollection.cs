/// <summary>
/// Holds an array of labeled text lines, each with an optional weight; ToString reports only the
/// line count.
/// </summary>
public struct LineCollection
{
    public LineCollection.LabeledLine[] Lines;

    public LineCollection(params LineCollection.LabeledLine[] lines)
    {
        this.Lines = lines;
    }

    public override string ToString()
    {
        // When Lines is null the count formats as empty, giving ( lines).
        return string.Format("({0} lines)", this.Lines?.Length);
    }

    public struct LabeledLine
    {
        private readonly string label;
        private readonly string text;
        private readonly double weight;

        public string Label
        {
            get
            {
                return this.label;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
        }

        public double Weight
        {
            get
            {
                return this.weight;
            }
        }

        public bool HasWeight
        {
            get
            {
                // A negative weight, such as the default -1, means the line has none; zero still
                // counts as a weight.
                return this.Weight >= 0d;
            }
        }

        public LabeledLine(string label, string text, double weight = -1d)
        {
            this.label = label;
            this.text = text;
            this.weight = weight;
        }

        public override string ToString()
        {
            return this.Label + ": " + this.Text;
        }
    }
}
