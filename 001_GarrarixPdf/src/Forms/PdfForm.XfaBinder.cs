using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Forms;

public sealed partial class PdfForm
{
    /// <summary>Binds the data document to the XFA template tree (D.3):
    /// each template object takes the next unconsumed data node of its
    /// name in its scope, or what its reference resolves to; fields are
    /// mapped onto the AcroForm fields by name, and data nodes are created
    /// where an object's minimum occurrence asks for more than the data
    /// holds (D.3.1).</summary>
    private sealed partial class XfaBinder
    {
        private readonly XfaDataNode _data;
        private const int MaxReferenceLength = 8192;
        /// <summary>
        /// Reset for each top-level template object before it binds.
        /// </summary>
        private XfaDataNode? _record;
        /// <summary>
        /// Holds the referring object's occurrence index, set just before each Resolve call.
        /// </summary>
        private int _current;
        /// <summary>
        /// Above zero while binding inside a scope already recorded as unplaced.
        /// </summary>
        private int _unplacedDepth;
        private const int MaxPredicates = 1024;

        /// <summary>The AcroForm fields by their full name key; <c>null</c>
        /// where the key is ambiguous.</summary>
        private readonly Dictionary<string, PdfFormField?> _exact = new(StringComparer.Ordinal);
        /// <summary>Like <see cref="_exact"/>, keyed by the loose name key.</summary>
        private readonly Dictionary<string, PdfFormField?> _loose = new(StringComparer.Ordinal);
        /// <summary>The name keys of every AcroForm field's ancestors.</summary>
        private readonly HashSet<string> _exactContainers = new(StringComparer.Ordinal);
        private readonly HashSet<string> _looseContainers = new(StringComparer.Ordinal);
        /// <summary>
        /// Data nodes already taken by a once match or as a top-level scope. Later once matches
        /// skip them.
        /// </summary>
        private readonly HashSet<XfaDataNode> _consumed = [];
        /// <summary>
        /// Data nodes made by Created. A field anywhere beneath one is claimed without a value.
        /// </summary>
        private readonly HashSet<XfaDataNode> _created = [];
        private readonly Dictionary<string, XfaPredicate> _predicates = new(StringComparer.Ordinal);

        /// <summary>The fields bound to a non-empty data value, with that
        /// data node and whether the match was global.</summary>
        public List<(PdfFormField Field, XfaDataNode Data, bool Global)> Bound { get; } = [];

        /// <summary>The AcroForm fields controlled by the template, whether
        /// or not the data bound them – the document's XFA control list.</summary>
        public HashSet<PdfFormField> Claimed { get; } = [];

        /// <summary>The data nodes the binder consumed.</summary>
        public HashSet<XfaDataNode> Used { get; } = [];

        /// <summary>Data scopes bound to subforms that have no AcroForm
        /// fields below them, outermost only.</summary>
        public List<XfaDataNode> Unplaced { get; } = [];

        public XfaBinder(XfaDataNode data, IEnumerable<PdfFormField> fields, int budget)
        {
            _data = data;
            Budget = budget;
            foreach (var field in fields)
            {
                var parts = field.FullName.Split('.');
                Add(_exact, NameKey(parts, false), field);
                Add(_loose, NameKey(parts, true), field);
                // For a name of three parts, the keys of its one- and two-part prefixes go into
                // the container sets, marking them as having fields below.
                for (var depth = 1; depth < parts.Length; depth++)
                {
                    _exactContainers.Add(NameKey(parts.Take(depth), false));
                    _looseContainers.Add(NameKey(parts.Take(depth), true));
                }
            }
        }

        /// <summary>
        /// One unit is spent per template child visited, per subform instance, per data child
        /// scanned and per node searched globally. It is never restored, so once it is spent every
        /// later walk stops early.
        /// </summary>
        public int Budget { get; private set; }

        /// <summary>Binds each non-field child of the template in turn,
        /// each against its own data record.</summary>
        public void Bind(XfaTemplateNode template)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Fields directly under the template root are not bound.
            foreach (var child in template.Children.Where(c => !c.IsField))
            {
                // D.3.1's "records" wrapper: the data child of the
                // subform's name, else the only data child.
                _record = (child.Name is null ? null : _data.Children.FirstOrDefault(n => n.Name == child.Name))
                          ?? (_data.Children.Count == 1 ? _data.Children[0] : null);
                var slot = child.Name ?? "#" + child.Kind;
                var index = counts.GetValueOrDefault(slot);
                counts[slot] = index + 1;
                _current = index;
                // A reference is resolved from the data root, not from the record.
                var scope = child.BindsByRef
                    ? Resolve(child.Ref, _data, 0).FirstOrDefault()
                    : _record;
                // The scope is marked consumed so that no once match below takes it again.
                if (scope is not null) _consumed.Add(scope);
                // The path starts at the object's own part, for example form1[0], with fresh
                // counts.
                Children(child, scope, [Part(slot, index)], []);
            }
        }

        /// <summary>
        /// Invariant culture keeps the index digits the same whatever the current culture.
        /// </summary>
        private static string Part(string name, int index) => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{name}[{index}]");

        /// <summary>
        /// A second field on the same key turns the entry to null, and it stays null, so an
        /// ambiguous key never resolves.
        /// </summary>
        private static void Add(Dictionary<string, PdfFormField?> map, string key, PdfFormField field)
            => map[key] = map.ContainsKey(key) ? null : field;

        private void Children(
            XfaTemplateNode node, XfaDataNode? context,
            List<string> path, Dictionary<string, int> counts)
        {
            foreach (var child in node.Children)
            {
                // Reaching zero abandons the remaining siblings, and every enclosing loop stops at
                // its next check.
                if (--Budget <= 0)
                {
                    // No data or markup trick may turn binding a form into
                    // an unbounded walk. Bindings and creations so far are
                    // kept - the document is partial, not empty.
                    return;
                }
                if (child.IsField)
                {
                    Field(child, context, path, counts);
                    continue;
                }
                // subformSets inline like invisible subforms (D.3.2.5:
                // "objects that are invisible and do not maintain
                // occurrence information").
                if (child.Kind == "subformSet")
                {
                    // A subformSet shares its parent's path and counts, so its children are
                    // numbered among their parent's.
                    Children(child, context, path, counts);
                    continue;
                }
                Subform(child, context, path, counts);
            }
        }

        private void Subform(
            XfaTemplateNode node, XfaDataNode? context,
            List<string> path, Dictionary<string, int> counts)
        {
            // A negative maximum is unbounded and zero counts as one; for example, OccurMax 0
            // allows one instance.
            var cap = node.OccurMax < 0 ? int.MaxValue : Math.Max(1, node.OccurMax);
            var slot = node.Name ?? "#" + node.Kind;
            var index = counts.GetValueOrDefault(slot);
            List<XfaDataNode?> scopes;
            if (node.BindsByRef)
            {
                // Only group nodes (those without a value) the reference
                // resolves to become the subform's scopes.
                _current = index;
                scopes = Resolve(node.Ref, context, 0)
                    .Where(n => n.Value is null)
                    .Take(cap).ToList<XfaDataNode?>();
            }
            else if (node.Match is "none" || node.Name is null || node.Kind == "area")
            {
                // Pseudo-areas bind like transparent subforms
                // (D.3.2.5): the scope and occurrence count pass
                // straight through unmatched.
                scopes = [context];
            }
            else
            {
                // Matched groups are consumed, so a later sibling of the same name takes the next
                // unconsumed ones.
                scopes = Once(context, node.Name, groups: true).Take(cap).ToList<XfaDataNode?>();
                foreach (var used in scopes) _consumed.Add(used!);
            }
            // D.3.2.4: "assur[es] that the minimum number of instances
            // is created for all the template objects".
            var minimum = Math.Min(cap,
                scopes.Count == 0 ? Math.Max(node.OccurInitial, node.OccurMin) : node.OccurMin);
            // For example, minOccur 1, initial 3 and maxOccur 2 give a minimum of two with no
            // matching data, but one when data matched. With no match, the first instance binds to
            // the context, or to no data when a reference resolved nothing.
            if (scopes.Count == 0)
            {
                scopes = [node.BindsByRef ? null : context];
            }
            while (scopes.Count < minimum && --Budget > 0)
            {
                // Created nodes are numbered by position: with one scope and a minimum of three,
                // nodes with indexes 1 and 2 are made.
                scopes.Add(Created(node.Name ?? "#" + node.Kind, context, scopes.Count));
            }
            // A later sibling of the same name continues the numbering: after row[0] to row[2],
            // the next row subform starts at row[3].
            counts[slot] = index + scopes.Count;
            for (var i = 0; i < scopes.Count && --Budget > 0; i++)
            {
                path.Add(Part(slot, index + i));
                // A scope found in the data whose subform has no AcroForm
                // fields below it is recorded as unplaced; scopes nested in
                // an unplaced one are not recorded again.
                var nested = _unplacedDepth == 0 && scopes[i]
                    is { } scope && scope != context && !_created.Contains(scope)
                    && !HasFields(path);
                if (nested)
                {
                    Unplaced.Add(scopes[i]!);
                    _unplacedDepth++;
                }
                // Each instance numbers its children from zero.
                Children(node, scopes[i], path, []);
                if (nested)
                {
                    _unplacedDepth--;
                }
                path.RemoveAt(path.Count - 1);
            }
        }

        private bool HasFields(List<string> path) => _exactContainers.Contains(string.Join('.', path))
            || _looseContainers.Contains(NameKey(path, true));

        /// <summary>A data node created to carry content the data does not
        /// provide (D.3.1: bound template objects "are allowed to create
        /// data nodes to conserve the data supplied").</summary>
        private XfaDataNode Created(string name, XfaDataNode? parent, int index)
        {
            // With no context, the created node is placed under the data root.
            var node = new XfaDataNode(name, parent ?? _data, index);
            _created.Add(node);
            return node;
        }

        /// <summary>Whether a node, or one of its ancestors, is a node the
        /// binder created (D.3.1).</summary>
        private bool IsCreated(XfaDataNode? node)
        {
            for (var current = node; current is not null; current = current.Parent)
            {
                if (_created.Contains(current))
                {
                    return true;
                }
            }
            return false;
        }

        private void Field(
            XfaTemplateNode node, XfaDataNode? context,
            List<string> path, Dictionary<string, int> counts)
        {
            var slot = node.Name ?? "#" + node.Kind;
            var index = counts.GetValueOrDefault(slot);
            counts[slot] = index + 1;
            path.Add(Part(slot, index));
            // The key includes the field's own part, for example form1[0].name[0]; the path is
            // restored at once.
            var exact = string.Join('.', path);
            path.RemoveAt(path.Count - 1);
            var global = node.Match == "global";
            XfaDataNode? data;
            if (node.BindsByRef)
            {
                _current = index;
                // The first resolved node is taken whether or not it holds a value.
                data = Resolve(node.Ref, context, 0).FirstOrDefault();
            }
            else
            {
                if (node.Name is null)
                {
                    // An unnamed field without a data reference is neither bound nor claimed.
                    return;
                }
                if (node.Match == "none")
                {
                    // D.3.2.5: the field has no data value, but is still
                    // controlled by the template.
                    if (Lookup(exact) is { } controlled)
                    {
                        Claimed.Add(controlled);
                    }
                    return;
                }
                // A global match looks in the current scope first without consuming, then searches
                // the whole data. Global values are never consumed, so several fields can share
                // one.
                data = global
                    ? Once(context, node.Name, groups: false, take: false).FirstOrDefault() ?? Global(node.Name)
                    : Once(context, node.Name, groups: false, take: true).FirstOrDefault();
                if (data is not null && !global) _consumed.Add(data);
            }
            // A field under a created data node has no value of its own,
            // but is still controlled by the template.
            if (data is null && !global && IsCreated(context))
            {
                if (Lookup(exact) is { } common)
                {
                    Claimed.Add(common);
                }
                return;
            }
            // Without data, and outside created nodes, the field is not claimed.
            if (data is null)
            {
                return;
            }
            // A data node with no matching AcroForm field is not marked used.
            if (Lookup(exact) is not { } field)
            {
                return;
            }
            Claimed.Add(field);
            Used.Add(data);
            // An empty or missing value still counts as claimed and used, but is not bound.
            if (data is { Value.Length: > 0 })
            {
                Bound.Add((field, data, global));
            }
        }

        /// <summary>The AcroForm field of an exact name key, else of its
        /// loose key.</summary>
        private PdfFormField? Lookup(string exactKey)
        {
            // An ambiguous exact key returns null here without falling back to the loose key.
            if (_exact.TryGetValue(exactKey, out var field))
            {
                return field;
            }
            return _loose.TryGetValue(NameKey(exactKey.Split('.'), true), out var loose) ? loose : null;
        }

        /// <summary>The children of <paramref name="context"/> with the
        /// given name, in document order, skipping attributes and, when
        /// <paramref name="take"/> is set, consumed ones: groups for a
        /// subform, values for a field.</summary>
        private IEnumerable<XfaDataNode> Once(
            XfaDataNode? context, string name, bool groups, bool take = true
        )
        {
            if (context is null)
            {
                yield break;
            }
            foreach (var child in context.Children)
            {
                // Each child examined costs budget, matching or not. The enumeration is lazy, so
                // FirstOrDefault and Take stop spending once satisfied.
                if (--Budget <= 0)
                {
                    yield break;
                }
                if (child.Name != name || child.IsAttribute)
                {
                    continue;
                }
                if (take && _consumed.Contains(child))
                {
                    continue;
                }
                // Subforms skip nodes with a value. Fields skip groups and valueless nodes with
                // elements, so a valueless leaf is still accepted as a field's data.
                if (groups ? child.Value is not null : child is { IsGroup: true } or { Value: null, HasElements: true })
                {
                    continue;
                }
                yield return child;
            }
        }

        /// <summary>Depth-first search in document order across the whole form
        /// instance (D.3.1.2) for the first node of that name with a value.</summary>
        private XfaDataNode? Global(string name)
        {
            // Children are pushed in reverse, so they pop in document order; the data root itself
            // is tested first.
            var queue = new Stack<XfaDataNode>();
            queue.Push(_data);
            while (queue.Count > 0)
            {
                if (--Budget <= 0)
                {
                    return null;
                }
                var node = queue.Pop();
                // Consumed nodes are not skipped here.
                if (node.Name == name && node.Value is not null && !node.IsAttribute)
                {
                    return node;
                }
                for (var i = node.Children.Count - 1; i >= 0; i--)
                {
                    queue.Push(node.Children[i]);
                }
            }
            return null;
        }
    }
}
