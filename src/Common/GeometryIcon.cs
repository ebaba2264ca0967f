/*
 * Pairs a geometry with a line-join style and reports the size needed to draw it.
 */
using System.Windows;
using System.Windows.Media;

public struct GeometryIcon
{
    public readonly Geometry Geometry;
    public readonly PenLineJoin Join;
    public Size DrawingSize
    {
        get
        {
            if (Geometry == null)
                return new Size();
            var rct = Geometry.Bounds;
            // The left and top offsets are mirrored as right and bottom margins: bounds at (2,3)
            // sized 10x8 give 14x14.
            return new Size(rct.Left * 2 + rct.Width, rct.Top * 2 + rct.Height);
        }
    }

    public GeometryIcon(Geometry geometry, PenLineJoin lineJoin = PenLineJoin.Miter)
    {
        Geometry = geometry;
        Join = lineJoin;
    }
}
