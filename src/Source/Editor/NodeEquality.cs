/*
 * Null-tolerant equality: two nulls are equal, a single null is not, and otherwise the first
 * argument's Equals decides.
 */
using System;

public static class NodeEquality
{
    public static bool AreEqual(IComparable2 first, IComparable2 second)
    {
        if (first == null || second == null)
            return (object)first == (object)second;
        return first.Equals(second);
    }
}
