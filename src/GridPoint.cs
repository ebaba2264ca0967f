    /// <summary>
    /// Immutable pair of integer coordinates that reports whether both are zero and prints as (X=1,
    /// Y=2) for x 1 and y 2.
    /// </summary>
    public struct GridPoint
    {
        public readonly int X;
        public readonly int Y;

        public GridPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool IsOrigin => X == 0 && Y == 0;

        public override string ToString()
        {
            return string.Format("(X={0}, Y={1})", X, Y);
        }
    }
