using System;

namespace Garrarix.Pdf.Layout.Engine;

// The source chain of a drawn unit: every identity it descends from.
// `Refs` are the identities of the innermost sequence the unit was written
// inside, and following `Parent` recovers every outer one.
internal sealed class DrawnOwner
{
    /// <summary>
    /// Caps every walk up a parent chain, so a chain that loops back on itself still ends.
    /// </summary>
    const int MaxDepth = 256;

    public DrawnOwner(ElementRef[] refs) => Refs = refs;

    public ElementRef[] Refs { get; }

    // The owner of the sequence this one is written inside.
    public DrawnOwner? Parent { get; private set; }

    // Stamps every item from `start` to the end of the list with an owner for
    // `refs`.
    public static void Stamp(System.Collections.Generic.List<Drawn> items, int start, ElementRef[] refs)
        => Stamp(items, start, items.Count, refs, null);

    // The walking form, for a range. Marks are skipped. A unit without an
    // owner gets this one; a unit that already has one keeps it, and the root
    // of its chain is parented to this owner unless it is this owner or stands
    // for the same refs. Returns the owner, created on first use, for the
    // caller to thread on.
    public static DrawnOwner? Stamp(System.Collections.Generic.List<Drawn> items, int start, int end,
        ElementRef[] refs, DrawnOwner? owner)
    {
        // Empty refs stamp nothing and create no owner; the passed owner comes back unchanged.
        if (refs.Length == 0)
            return owner;

        // Clamped to the list, so a negative start or an end past the count does no harm.
        for (var i = System.Math.Max(0, start); i < System.Math.Min(end, items.Count); i++)
        {
            var drawn = items[i];
            if (drawn.IsMark)
                continue;

            // Made only at the first non-mark item, so a range holding only marks leaves a null
            // owner null.
            owner ??= new DrawnOwner(refs);
            if (drawn.Owner is not { } existing)
            {
                drawn.Owner = owner;
                continue;
            }

            var root = existing.Root();
            // These checks keep the owner from becoming its own ancestor or gaining a parent with
            // the same refs. Once a root is parented here, later items of that chain find this
            // owner as their root.
            if (!ReferenceEquals(root, owner) && !root.Covers(refs))
                root.Parent = owner;
        }
        return owner;
    }

    // The unit's identities, innermost first, with the caller's enclosing
    // ones appended, each once. Bounded so a malformed chain cannot spin.
    public System.Collections.Generic.IReadOnlyList<ElementRef> Chain(
        System.Collections.Generic.IReadOnlyList<ElementRef> outer)
    {
        var result = new System.Collections.Generic.List<ElementRef>(Refs.Length + (outer?.Count ?? 0));
        var depth = 0;
        for (DrawnOwner? owner = this; owner is not null && depth < MaxDepth; owner = owner.Parent, depth++)
            foreach (var reference in owner.Refs)
                if (!result.Contains(reference))
                    result.Add(reference);

        if (outer is not null)
            foreach (var reference in outer)
                if (!result.Contains(reference))
                    result.Add(reference);
        return result;
    }

    DrawnOwner Root()
    {
        var owner = this;
        for (var depth = 0; owner.Parent is { } parent && depth < MaxDepth; depth++)
            owner = parent;
        return owner;
    }

    // True when this owner stands for the same refs.
    bool Covers(ElementRef[] refs)
        => Refs == refs || (Refs.Length == refs.Length
            && Refs.AsSpan().SequenceEqual(refs));
}
