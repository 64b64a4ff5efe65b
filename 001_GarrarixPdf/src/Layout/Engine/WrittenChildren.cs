namespace Garrarix.Pdf.Layout.Engine;

using System.Collections.Concurrent;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

/// <summary>The children an element would write, decided before it begins so that every child's parent is the element itself.</summary>
internal readonly struct WrittenChildren(StructNode node)
{
    public Enumerator GetEnumerator() => new(node);

    public struct Enumerator(StructNode node)
    {
        private int _index = -1;

        public StructNode Current { readonly get; private set; } = null!;

        public bool MoveNext()
        {
            // A node that keeps its children yields every child in order. Otherwise only the kids
            // that carry an element are yielded.
            if (node.KeepsChildren)
                return ++_index < node.ChildCount ? (Current = node.ChildAt(_index), true).Item2 : false;

            // Kids without an element are skipped. Current then holds the last element found, or
            // null before the first.
            while (++_index < node.KidCount)
                if (node.KidAt(_index).Element is { } element)
                {
                    Current = element;
                    return true;
                }

            return false;
        }
    }
}
