using Garrarix.Pdf.Objects;
using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Writing;

internal sealed partial class PdfFileWriter
{
    /// <summary>
    /// Packs values most significant bit first into bytes. For example, Write(5, 3) then Write(1,
    /// 1) gives the bits 1011, and ToArray pads them to 10110000, which is 0xB0.
    /// </summary>
    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new();
        private int _current;
        private int _used;

        /// <summary>
        /// Counts only completed bytes. Bits still waiting in _current are not included until a
        /// flush completes their byte.
        /// </summary>
        public int Length => _bytes.Count;

        public void Write(long value, int bits)
        {
            // Only the low `bits` bits of value are written. A count of zero writes nothing.
            for (int i = bits - 1; i >= 0; --i)
            {
                _current = (_current << 1) | (int)((value >> i) & 1);
                if (++_used == 8)
                {
                    _bytes.Add((byte)_current);
                    _current = 0;
                    _used = 0;
                }
            }
        }

        public void Flush()
        {
            // Pads the partial byte with zero bits. A second Flush adds nothing, because _used is
            // already zero.
            if (_used > 0)
            {
                Write(0, 8 - _used);
            }
        }

        public byte[] ToArray()
        {
            // Flushing here means later writes start on a fresh byte boundary.
            Flush();
            return _bytes.ToArray();
        }
    }

    // The object graph a linearized save lays out: the flattened page tree,
    // the objects the trailer reaches, and which users reach each object.
    private sealed partial class LinearGraph
    {
        // Flattens the page tree: every node gets an overriding copy, the
        // inheritable values move down to the leaf pages, and the leaf pages
        // are listed in document order.
        private void CollectPages(PdfDictionary catalog)
        {
            // Page tree nodes must be indirect objects because the copies are stored in _overrides
            // by object id.
            if (catalog[PdfName.Pages] is not PdfReference root)
            {
                throw new InvalidOperationException(
                    "The page tree root is not an indirect object, so the file cannot be linearized.");
            }

            HashSet<PdfObjectId> seen = [];

            // Each kid stack entry carries the inheritable values in effect at
            // that point of the tree, overridden level by level.
            Stack<(PdfObject Value, Dictionary<PdfName, PdfObject> Inherited, int Depth)> pending = [];
            pending.Push((root, [], 0));
            while (pending.TryPop(out (PdfObject Value, Dictionary<PdfName, PdfObject> Inherited, int Depth) node))
            {
                if (node.Value is not PdfReference reference)
                {
                    throw new InvalidOperationException(
                        "A page tree entry is not an indirect object, so the file cannot be linearized.");
                }

                // An entry whose object is not a dictionary is dropped. It is neither listed as a
                // page nor descended into.
                if (Value(reference.Id) is not PdfDictionary dictionary)
                {
                    continue;
                }

                // Nodes deeper than 256 levels are skipped silently. They are checked before being
                // marked seen, so they never count as duplicates.
                if (node.Depth > 256)
                {
                    continue;
                }

                // A node reached twice, including through a cycle in /Kids, stops the save instead
                // of producing a page twice.
                if (!seen.Add(reference.Id))
                {
                    throw new InvalidOperationException(
                        $"Object {reference.Id} appears twice in the page tree, so the file cannot be linearized.");
                }

                PdfDictionary clone = dictionary.Clone();
                // Any node without a /Kids array is treated as a leaf page, even one whose /Kids
                // holds some other type.
                PdfArray? kids = dictionary.Get(PdfName.Kids) as PdfArray;
                if (kids is null)
                {
                    foreach (PdfName inheritable in InheritableKeys)
                    {
                        // A value set on the page itself wins over one inherited from above.
                        if (!clone.ContainsKey(inheritable) && node.Inherited.TryGetValue(inheritable, out PdfObject? value))
                        {
                            clone.Add(inheritable, value);
                        }
                    }

                    clone[PdfName.Type] = PdfName.Page;
                    _overrides[reference.Id] = clone;
                    Pages.Add(reference.Id);
                    continue;
                }

                // Each node copies its parent's values, so overrides made here reach only this
                // node's subtree.
                Dictionary<PdfName, PdfObject> descending = new(node.Inherited);
                foreach (PdfName inheritable in InheritableKeys)
                {
                    // Values move off the intermediate node, because its leaf pages now carry them
                    // directly.
                    if (clone[inheritable] is { } value)
                    {
                        descending[inheritable] = value;
                        clone.Remove(inheritable);
                    }
                }

                clone[PdfName.Type] = PdfName.Pages;
                _overrides[reference.Id] = clone;
                // Kids are pushed in reverse so they pop in array order. For kids [A, B, C], A is
                // popped first, which keeps Pages in document order.
                for (int i = kids.Count - 1; i >= 0; --i)
                {
                    pending.Push((kids[i], descending, node.Depth + 1));
                }
            }
        }

        // Every object the trailer leads to, found by a depth-bounded walk.
        private void CollectObjects()
        {
            Stack<(PdfObject Value, int Depth)> pending = [];
            pending.Push((Trailer, 0));
            while (pending.TryPop(out (PdfObject Value, int Depth) node))
            {
                // Depth counts nesting inside one object and restarts at zero at each indirect
                // target. Only direct objects that nest too deep or contain themselves reach this
                // limit.
                if (node.Depth > 256)
                {
                    throw new InvalidOperationException(
                        "Arrays and dictionaries nest deeper than 256 levels, or contain themselves.");
                }

                if (node.Value is PdfReference reference)
                {
                    // Each object id is recorded once, which ends cycles that run through
                    // references.
                    if (Objects.ContainsKey(reference.Id))
                    {
                        continue;
                    }

                    if (Value(reference.Id) is not { } target)
                    {
                        continue;
                    }

                    Objects[reference.Id] = target;
                    pending.Push((target, 0));
                    continue;
                }

                if (node.Value is PdfStream stream)
                {
                    foreach (KeyValuePair<PdfName, PdfObject> entry in stream.Dictionary)
                    {
                        // An indirect /Length object joins the graph only if something else
                        // reaches it.
                        if (PdfName.Length.Equals(entry.Key))
                        {
                            // /Length of a stream is not followed.
                            continue;
                        }

                        pending.Push((entry.Value, node.Depth + 1));
                    }

                    continue;
                }

                if (node.Value is PdfDictionary dictionary)
                {
                    foreach (KeyValuePair<PdfName, PdfObject> entry in dictionary)
                    {
                        pending.Push((entry.Value, node.Depth + 1));
                    }

                    continue;
                }

                if (node.Value is PdfArray array)
                {
                    foreach (PdfObject item in array)
                    {
                        pending.Push((item, node.Depth + 1));
                    }
                }
            }
        }

        // How many object visits all walks together may record before the
        // input is refused: 64 per object, and never fewer than four million.
        internal static long LinkBudget(int objects) => Math.Max(4000000, 64 * (long)objects);

        // Partitions the graph's objects into the parts they occur in: which
        // page, page thumbnail, trailer key or catalog key each object can be
        // reached through.
        private void CollectUsers(PdfDictionary catalog)
        {
            // The budget is sized from Objects, and Walk follows only ids in Objects, so
            // CollectObjects must run first.
            _linkBudget = LinkBudget(Objects.Count);
            for (int i = 0; i < Pages.Count; ++i)
            {
                Walk(new(UserKind.Page, i, null), new PdfReference(Pages[i]));
            }

            foreach (KeyValuePair<PdfName, PdfObject> entry in Trailer)
            {
                // /Root is walked through the catalog's own keys below.
                if (PdfName.Root.Equals(entry.Key))
                {
                    continue;
                }

                Walk(new(UserKind.TrailerKey, 0, entry.Key), entry.Value);
            }

            foreach (KeyValuePair<PdfName, PdfObject> entry in catalog)
            {
                Walk(new(UserKind.RootKey, 0, entry.Key), entry.Value);
            }

            Add(new(UserKind.Root, 0, null), CatalogId);
        }

        private void Add(ObjectUser user, PdfObjectId id)
        {
            // Every recorded visit counts, so an object shared by many users counts once per user.
            if (++_links > _linkBudget)
            {
                throw new NotSupportedException(
                    $"The file is too interlinked to linearize: its pages reach more than {_linkBudget} objects in total. Save it without Linearize.");
            }

            if (!_users.TryGetValue(id, out HashSet<ObjectUser>? users))
            {
                _users[id] = users = [];
            }

            users.Add(user);
            if (!_objectsOf.TryGetValue(user, out List<PdfObjectId>? objects))
            {
                _objectsOf[user] = objects = [];
            }

            objects.Add(id);
        }

        // Records every object one user reaches. A page reached from elsewhere
        // stops the walk unless it is the walked root. The root page's /Parent
        // is not followed, and what its thumbnail key reaches is recorded
        // under that page's thumbnail user.
        private void Walk(ObjectUser user, PdfObject start)
        {
            // Visited ids are kept per walk, so an object shared by two pages is recorded under
            // both.
            HashSet<PdfObjectId> visited = [];
            Stack<(ObjectUser User, PdfObject Value, bool IsRoot, int Depth)> pending = [];
            pending.Push((user, start, true, 0));
            while (pending.TryPop(
                out (ObjectUser User, PdfObject Value, bool IsRoot, int Depth) node))
            {
                // Entries nested deeper than this are not followed.
                if (node.Depth > 512)
                {
                    continue;
                }

                PdfObject value = node.Value;
                bool isRoot = node.IsRoot;
                if (value is PdfReference reference)
                {
                    if (!Objects.TryGetValue(reference.Id, out PdfObject? target))
                    {
                        // An object outside the graph joins no part.
                        continue;
                    }

                    // Another page met during the walk, for example through an annotation or a
                    // destination, is not absorbed into this user's part.
                    if (IsPage(target) && !isRoot)
                    {
                        continue;
                    }

                    if (!visited.Add(reference.Id))
                    {
                        continue;
                    }

                    Add(node.User, reference.Id);
                    value = target;
                }
                else if (IsPage(value) && !isRoot)
                {
                    continue;
                }

                // Only the walk's starting object can count as a page. The /Parent and thumbnail
                // rules therefore apply only to its own keys.
                bool page = isRoot && IsPage(value);
                if (value is PdfArray array)
                {
                    foreach (PdfObject item in array)
                    {
                        pending.Push((node.User, item, false, node.Depth + 1));
                    }
                }
                else if (value is PdfStream stream)
                {
                    foreach (KeyValuePair<PdfName, PdfObject> entry in stream.Dictionary)
                    {
                        // /Length of a stream and null values are not followed.
                        if (PdfName.Length.Equals(entry.Key) || entry.Value is PdfNull)
                        {
                            continue;
                        }

                        pending.Push((node.User, entry.Value, false, node.Depth + 1));
                    }
                }
                else if (value is PdfDictionary dictionary)
                {
                    foreach (KeyValuePair<PdfName, PdfObject> entry in dictionary)
                    {
                        if (entry.Value is PdfNull)
                        {
                            // A null value reaches nothing.
                            continue;
                        }

                        // Not following /Parent keeps the page tree nodes above this page out of
                        // its part.
                        if (page && PdfName.Parent.Equals(entry.Key))
                        {
                            continue;
                        }

                        // Everything below the thumbnail key carries the Thumbnail user, because
                        // each pushed entry keeps its user.
                        ObjectUser to = page && ThumbKey.Equals(entry.Key)
                            ? new(UserKind.Thumbnail, user.Page, null)
                            : node.User;
                        pending.Push((to, entry.Value, false, node.Depth + 1));
                    }
                }
            }
        }
    }

    // What an object is reached from: a page, a page's thumbnail, a trailer
    // key, a catalog key, or the catalog itself.
    private enum UserKind
    {
        Page,
        Thumbnail,
        TrailerKey,
        RootKey,
        Root
    }
}
