/*
 * Exposes SourceCoordinates.CompareTo as the IComparer behind SourceCoordinates.Comparer.
 */
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

internal class SourceCoordinatesComparer : IComparer<SourceCoordinates>
{
    public int Compare(SourceCoordinates x, SourceCoordinates y) => x.CompareTo(y);
}
