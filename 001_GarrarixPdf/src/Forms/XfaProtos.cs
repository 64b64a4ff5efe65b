using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Forms;

public sealed partial class PdfForm
{
    /// <summary>The prototype objects of one template file, keyed by id,
    /// and the resolution of <c>use</c> and <c>usehref</c> references
    /// against them and against the other template files.</summary>
    private sealed class XfaProtos(XfaFragmentFiles files)
    {
        /// <summary>The longest chain of references followed from one object.</summary>
        private const int MaxSteps = 8;

        /// <summary>Distinct prototype objects and bind declarations, and
        /// the total of instantiated nodes.</summary>
        private const int MaxProtos = 10000;

        /// <summary>The cap on an object's minimum and initial occurrences.</summary>
        private const int MaxInstances = 1000;

        /// <summary>The file's prototype objects, keyed by <c>id</c>.</summary>
        private readonly Dictionary<string, XfaTemplateNode> _containers = new(StringComparer.Ordinal);
        /// <summary>
        /// Proto-level bind and assist declarations keyed by id, looked up by a #id use on a bind
        /// declaration. The first of a duplicate id is kept, and ids past MaxProtos are dropped.
        /// </summary>
        private readonly Dictionary<string, XfaBind> _binds = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts the instances Copy has made over this object's lifetime. It is never reset, so
        /// once it passes MaxProtos every later copy is refused, in any Apply call.
        /// </summary>
        private int _copies;

        /// <summary>The root of the file's template, from which SOM
        /// references are walked.</summary>
        public XfaTemplateNode? Root { get; set; }

        /// <summary>Registers a prototype object by its id; the first of
        /// a duplicate id is kept.</summary>
        public void Add(string? id, XfaTemplateNode node)
        {
            // A null or empty id is never registered. Past MaxProtos, further ids are ignored
            // rather than replacing earlier ones.
            if (!string.IsNullOrEmpty(id) && _containers.Count < MaxProtos)
            {
                _containers.TryAdd(id, node);
            }
        }

        /// <summary>Registers a proto-level <c>bind</c> or <c>assist</c>.</summary>
        public void AddBind(string? id, XfaBind bind)
        {
            if (!string.IsNullOrEmpty(id) && _binds.Count < MaxProtos)
            {
                _binds.TryAdd(id, bind);
            }
        }

        /// <summary>Resolves every <c>use</c> under <paramref name="root"/>
        /// (B.2.4.2–B.2.4.4), iteratively: chained references – one object
        /// pointing at another – are what most templates actually are, and
        /// recursing per link let a long chain exhaust the stack.</summary>
        public void Apply(XfaTemplateNode root)
        {
            Stack<(XfaTemplateNode Node, int Depth)> pending = [];
            pending.Push((root, 0));
            while (pending.Count > 0)
            {
                var (node, depth) = pending.Pop();
                // Resolve runs on every node, even past the depth guard, so Match, Ref and the
                // occurrence counts are always filled in.
                var chain = Resolve(node);
                if (chain.Count > 0 && depth < 64)
                {
                    // A guard, not a limit: no practical layout nests
                    // instances deeper than a hand-written template would.
                    Inherit(node, chain, depth);
                }
                // Children are pushed after Inherit has replaced the list, so copied instances are
                // resolved too. Pushing in reverse pops them in template order.
                for (var i = node.Children.Count - 1; i >= 0; i--)
                {
                    pending.Push((node.Children[i], depth + 1));
                }
            }
        }

        /// <summary>Resolves one node's chain of references, filling what
        /// the referrer leaves empty – <c>match</c>, data reference and
        /// occurrence – and returning the used objects in chain order.</summary>
        private List<XfaTemplateNode> Resolve(XfaTemplateNode node)
        {
            var match = null as string;
            var bound = null as string;
            var max = node.HasOccur ? node.OccurMax : null as int?;
            var min = null as int?;
            var initial = null as int?;
            var chain = new List<XfaTemplateNode>();
            var current = node;
            // A repeat or a fixed length ends one node's chain.
            for (var step = 0;
                 current is not null && step < MaxSteps;
                 step++)
            {
                // A use on a bind declaration is followed to the bind of
                // the object it addresses.
                var links = 0;
                // Bind links from one object are capped at MaxSteps, so a bind whose use points
                // back at itself stops after eight links. Each link is resolved in the current
                // object's file.
                for (var binds = current.Bind; binds is not null && links++ < MaxSteps; binds = Of(current).UsedBind(binds.Use, current))
                {
                    // The nearest value is kept: the referrer's own bind wins over a used
                    // object's, and an earlier link wins over a later one.
                    match ??= binds.Match;
                    bound ??= binds.Ref;
                }
                // "Note that specifying this characteristic in the
                // reference, overrides what is specified in the target
                // objects" – later resolutions never win over it.
                max ??= current.HasOccur ? current.OccurMax : null;
                // Only declared counts take part, so a used object's minOccur survives a referrer
                // that declared none.
                min ??= current.OwnOccurMin;
                initial ??= current.OwnOccurInitial;
                // The use is resolved in the node's own file; without a
                // target the node's base is followed instead.
                var next = Of(current).Find(current.Use, current)
                           ?? current.Base;
                // A repeat is a cycle, and the chain ends there.
                current = next is not null && next != node && !chain.Contains(next)
                    ? next : null;
                // The chain never holds the referring node itself and has at most MaxSteps
                // entries.
                if (current is not null)
                {
                    chain.Add(current);
                }
            }
            // With nothing declared anywhere in the chain, the defaults are once, no data
            // reference and one occurrence.
            node.Match = match ?? "once";
            node.Ref = bound;
            node.OccurMax = max ?? 1;
            // The minimum and the initial count are both capped, the
            // initial count defaulting to the minimum.
            node.OccurMin = Math.Min(min ?? 1, MaxInstances);
            // For example, a declared minOccur of 5000 with no initial gives OccurMin 1000 and
            // OccurInitial 1000. An OccurMax of -1 passes through unchanged.
            node.OccurInitial = Math.Min(initial ?? node.OccurMin, MaxInstances);
            return chain;
        }

        /// <summary>The files an object's own <c>use</c> is resolved against.</summary>
        private XfaProtos Of(XfaTemplateNode node) => node.Owner ?? this;

        /// <summary>The bind of an object addressed by a use on a bind declaration.</summary>
        private XfaBind? UsedBind(string? use, XfaTemplateNode at)
        {
            if (External(use, out var files, out var local))
            {
                // A file-only reference, or one whose file comes back null, resolves to no bind.
                // Otherwise the local part is looked up in that file, from its root.
                return files?.UsedBind(local, files.Root!);
            }
            var id = Id(use);
            // An id reference looks only at the file's proto-level binds. Any other form takes the
            // bind of the object the reference finds.
            return id is null ? Find(use, at)?.Bind : _binds.GetValueOrDefault(id);
        }

        /// <summary>The pointed-to object of a <c>use</c>/<c>usehref</c>.</summary>
        private XfaTemplateNode? Find(string? use, XfaTemplateNode? at)
        {
            if (External(use, out var files, out var local))
            {
                return files?.Find(local, files.Root!);
            }
            var id = Id(use);
            if (id is not null)
            {
                // An id that is not a registered prototype of this file misses, and it is never
                // retried as a SOM.
                return _containers.GetValueOrDefault(id);
            }
            // A SOM, walked from the file's template root.
            if (use is null || !use.StartsWith("som:", StringComparison.Ordinal)
                || Root is null)
            {
                // A use that is none of file:, #id or som: resolves to nothing, as does any SOM
                // when the file has no root.
                return null;
            }
            var som = use["som:".Length..].Trim();
            // A rooted SOM is walked from the root only, and misses rather
            // than falling back.
            if (TryStrip(som, "$template", out var rest)
                || TryStrip(som, "xfa.template", out rest))
            {
                // A bare $template leaves an empty rest, which Walk treats as a miss.
                return Walk(Root, rest);
            }
            if (at == Root)
            {
                return Walk(Root, som);
            }
            // Otherwise each ancestor of the referrer is tried in turn,
            // nearest first.
            for (var up = at!.Parent; up is not null; up = up.Parent)
            {
                // The search starts at the referrer's parent, so the referrer's own children are
                // never its scope.
                if (Walk(up, som) is { } hit)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>Classifies a reference's target address.</summary>
        /// <param name="use">The <c>use</c> or <c>usehref</c> value.</param>
        /// <param name="file">The addressed file's protos, or the shorthand's own.</param>
        /// <param name="local">The address once any file part is removed.</param>
        private bool External(string? use, out XfaProtos? file, out string local)
        {
            file = null;
            local = string.Empty;
            if (use is null || !use.StartsWith("file:", StringComparison.Ordinal))
            {
                return false;
            }
            var part = use["file:".Length..];
            var hash = part.IndexOf('#', StringComparison.Ordinal);
            // With no '#', or nothing before it, the result is true with no file and an empty
            // local address, so callers resolve nothing.
            if (hash <= 0)
            {
                return true; // file-only reference: no local target
            }
            var som = part[(hash + 1)..].Trim();
            // som(X) addresses the object by SOM, anything else is an id.
            local = som.StartsWith("som(", StringComparison.Ordinal) && som.EndsWith(')')
                ? "som:" + som[4..^1]
                : "#" + som;
            // Callers treat a null result from Get as an unresolvable reference.
            file = files.Get(part[..hash].Trim());
            return true;
        }

        private static bool TryStrip(string som, string prefix, out string rest)
        {
            // The prefix must end at a dot or at the end of the string. So $template.form.a gives
            // form.a, while $templateX is not stripped and rest stays the whole string.
            if (som.StartsWith(prefix, StringComparison.Ordinal)
                && (som.Length == prefix.Length || som[prefix.Length] == '.'))
            {
                rest = som.Length == prefix.Length ? string.Empty : som[(prefix.Length + 1)..];
                return true;
            }
            rest = som;
            return false;
        }

        /// <summary>Walks dot-separated names and <c>[index]</c> selections
        /// from a scope. A wildcard matches nothing.</summary>
        private static XfaTemplateNode? Walk(XfaTemplateNode scope, string som)
        {
            if (som.Length == 0)
            {
                return null;
            }
            var current = scope;
            foreach (var part in som.Split('.'))
            {
                var piece = part.Trim();
                var name = StripIndex(piece);
                var index = PartIndex(piece);
                // A wildcard anywhere in a part, or an empty name such as one from a doubled dot,
                // makes the whole walk miss.
                if (name.Length == 0 || piece.Contains('*', StringComparison.Ordinal))
                {
                    return null;
                }
                XfaTemplateNode? found = null;
                var occurrence = 0;
                // Ordinary children are counted before proto children, so an index runs across
                // both lists.
                foreach (var child in current.Children.Concat(current.ProtoChildren))
                {
                    // An unnamed child is addressed by '#' and its kind, for example #subform.
                    if ((child.Name ?? "#" + child.Kind) != name)
                    {
                        continue;
                    }
                    // The count is zero-based: index 0 takes the first child of that name.
                    if (occurrence++ == index)
                    {
                        found = child;
                        break;
                    }
                }
                if (found is null)
                {
                    return null;
                }
                current = found;
            }
            return current;
        }

        /// <summary>
        /// The merge step of B.2.4.3: each used object's children come in
        /// its own order, a named child merging with the referrer's own
        /// child of the same kind and name (each taken once) and any other
        /// instantiated as a copy; the referrer's children left unmatched
        /// are appended.
        /// </summary>
        private void Inherit(XfaTemplateNode node, List<XfaTemplateNode> chain, int depth)
        {
            // Each chain member merges into the result of the previous one. After the whole chain,
            // the last member's children lead and the earlier ones follow.
            var visible = node.Children;
            foreach (var source in chain)
            {
                // A used object that contains the referrer would copy the referrer into itself
                // again, so its children are not inherited.
                if (source.Children.Count == 0 || Encloses(source, node))
                {
                    continue;
                }
                var next = new List<XfaTemplateNode>(source.Children.Count + visible.Count);
                var taken = new HashSet<XfaTemplateNode>();
                foreach (var inherited in source.Children)
                {
                    // Unnamed inherited children never merge; they are always copied.
                    var local = inherited.Name is null
                        ? null
                        : visible.Find(c => !taken.Contains(c) && c.Kind == inherited.Kind && c.Name == inherited.Name);
                    if (local is not null)
                    {
                        // A local child without a use of its own takes the
                        // inherited one as its base.
                        if (local.Use is null)
                        {
                            // An existing base is kept. Resolve follows Base when the child has no
                            // use of its own.
                            local.Base ??= inherited;
                        }
                        taken.Add(local);
                        next.Add(local);
                    }
                    else if (Copy(inherited, node, depth + 1) is { } inst)
                    {
                        next.Add(inst);
                    }
                }
                // Unmatched local children keep their relative order after the inherited ones.
                next.AddRange(visible.Where(c => !taken.Contains(c)));
                visible = next;
            }
            node.Children = visible;
        }

        private static bool Encloses(XfaTemplateNode outer, XfaTemplateNode node)
        {
            for (var up = node; up is not null; up = up.Parent)
            {
                if (up == outer)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A referenced object's instance under
        /// <paramref name="parent"/>: its properties and its children
        /// copied, its base shared; <c>null</c> past the depth or
        /// instance bounds.</summary>
        private XfaTemplateNode? Copy(XfaTemplateNode source, XfaTemplateNode parent, int depth)
        {
            // The depth check comes first, so a deep copy that is refused does not count toward
            // _copies.
            if (depth > 64 || ++_copies > MaxProtos)
            {
                return null;
            }
            // Match, Ref, OccurMin and OccurInitial stay at their defaults here; Resolve sets them
            // when Apply reaches the instance. IsProto and ProtoChildren are not carried over.
            var node = new XfaTemplateNode(source.Kind, source.Name)
            {
                Use = source.Use, Owner = source.Owner, Base = source.Base,
                // The instance keeps the parent it was found through: a
                // prototype's own Parent can lie in a different form, and
                // the merge must match names in *this* one.
                Parent = parent,
                Bind = source.Bind,
                HasOccur = source.HasOccur, OccurMax = source.OccurMax,
                OwnOccurMin = source.OwnOccurMin, OwnOccurInitial = source.OwnOccurInitial,
            };
            // Each copied child counts against the same bounds, one level deeper.
            foreach (var child in source.Children)
            {
                if (Copy(child, node, depth + 1) is { } inst)
                {
                    node.Children.Add(inst);
                }
            }
            return node;
        }

        /// <summary>A <c>use</c> as an id reference, if that is what it is:
        /// <c>#id</c>.</summary>
        private static string? Id(string? use) =>
            use is { Length: > 1 } && use[0] == '#' ? use[1..] : null;
    }

    /// <summary>One member of a prototype-resolved tree.</summary>
    private sealed class XfaTemplateNode(string kind, string? name)
    {

        /// <summary>The element's local name: <c>subform</c>,
        /// <c>subformSet</c>, <c>area</c>, <c>pageArea</c>, <c>pageSet</c>,
        /// <c>contentArea</c>, <c>exclGroup</c>, <c>field</c>, <c>breakAfter</c>,
        /// <c>breakBefore</c>, <c>overflow</c>, <c>keep</c>, <c>draw</c>.</summary>
        public string Kind { get; } = kind;

        /// <summary>The object's <c>name</c>.</summary>
        public string? Name { get; } = name;

        /// <summary><c>match</c>: <c>once</c> (default), <c>dataRef</c>,
        /// <c>none</c>, <c>global</c>.</summary>
        public string Match { get; set; } = "once";

        /// <summary><c>dataRef</c> (SOM expression), B.2.3.1.</summary>
        public string? Ref { get; set; }

        /// <summary><c>maxOccur</c>: <c>-1</c> is unbounded (B.2.3.1).</summary>
        public int OccurMax { get; set; } = 1;

        /// <summary>Whether an <c>occur</c> element was written for this object.
        /// Only this object's own declaration is a reference's override
        /// (B.2.4.2).</summary>
        public bool HasOccur { get; set; }

        /// <summary>The object's own <c>minOccur</c>, if it declared one:
        /// an implicit <c>minOccur=1</c> must not override a used
        /// object's, so presence is tracked.</summary>
        public int? OwnOccurMin { get; set; }

        /// <summary>Like <see cref="OwnOccurMin"/>, for <c>initial</c>.</summary>
        public int? OwnOccurInitial { get; set; }

        /// <summary>The resultant <c>minOccur</c>: how many instances are
        /// created at least when the data says nothing.</summary>
        public int OccurMin { get; set; } = 1;

        /// <summary>The resultant <c>initial</c>: how many instances to
        /// create when no data binds the object.</summary>
        public int OccurInitial { get; set; } = 1;

        /// <summary>The object's <c>bind</c> declaration, if it has one.</summary>
        public XfaBind? Bind { get; set; }

        /// <summary>The object's <c>use</c> or <c>usehref</c> reference.</summary>
        public string? Use { get; init; }

        /// <summary>
        /// Set only at construction; Copy does not carry it to instances.
        /// </summary>
        public bool IsProto { get; init; }

        /// <summary>The object's children in template order, merged with
        /// the inherited ones once its references are resolved.</summary>
        public List<XfaTemplateNode> Children { get; set; } = [];

        /// <summary>Children declared inside this object's own protoRoot
        /// ancestors. They stay addressable by SOM, but remain structurally
        /// outside the instantiated page until something else inherits or
        /// places them.</summary>
        public List<XfaTemplateNode> ProtoChildren { get; } = [];

        /// <summary>The shared prototype this object was merged from.</summary>
        public XfaTemplateNode? Base { get; set; }

        /// <summary>The object's parent in the template tree.</summary>
        public XfaTemplateNode? Parent { get; init; }

        /// <summary>The prototypes of the file this node belongs to, against
        /// which its own <c>use</c> is resolved (references are XML
        /// references, so a bare <c>#id</c> is valid in the referencing
        /// file, B.2.1).</summary>
        public XfaProtos? Owner { get; init; }

        /// <summary>
        /// An exclGroup binds as one value, like a field, and is never descended into as a subform.
        /// </summary>
        public bool IsField => Kind is "field" or "exclGroup";

        /// <summary>Whether the node binds through its own or inherited
        /// data references (<c>dataRef</c>, <c>match="dataRef"</c>, D.3.1).</summary>
        public bool BindsByRef => Match == "dataRef" || (Match == "once" && Ref is { Length: > 0 });
    }
}
