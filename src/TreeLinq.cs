/*
 * Flattens trees of observable node lists into a lazy, pre-order, depth-first sequence in which
 * each non-null node comes before its descendants, and null entries are skipped along with
 * anything beneath them. The two IterateTree overloads differ only in their node constraint.
 * AllLeavesRecursively filters the second overload down to nodes whose ChildNodes list is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public static class TreeExtensions
{
    public static System.Collections.Generic.IEnumerable<T> IterateTree<T>(this IObservableList<T> collection) where T : NodeContainer<T>
    {
        foreach (var item in collection)
        {
            if (item == null)
                continue;

            yield return item;

            // Each recursion level adds a nested iterator, so an item deep in the tree passes
            // through every enclosing iterator before it reaches the caller.
            foreach (var child in item.ChildNodes.IterateTree())
                yield return child;
        }
    }

    public static System.Collections.Generic.IEnumerable<T> IterateTree<T, TEnum>(this IObservableList<T> collection)
        where T : FilterableNode<T, TEnum>
        where TEnum : Enum
    {
        foreach (var item in collection)
        {
            if (item == null)
                continue;

            yield return item;

            foreach (var child in item.ChildNodes.IterateTree<T, TEnum>())
                yield return child;
        }
    }

    // The nodes without children, depth first.
    public static System.Collections.Generic.IEnumerable<T> AllLeavesRecursively<T, TEnum>(IObservableList<T> collection)
        where T : FilterableNode<T, TEnum>
        where TEnum : Enum
    {
        // Because the walk is pre-order, leaves come out in the order a left-to-right depth-first
        // traversal reaches them.
        foreach (var item in collection.IterateTree<T, TEnum>())
            if (item.ChildNodes.Count == 0)
                yield return item;
    }
}
