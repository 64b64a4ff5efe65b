using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Works out where the fragments of one run are, resolves every relative element and element reference
/// afterwards, and reports the results.
/// </summary>
internal sealed class ReferenceResolver
{
    /// <summary>
    /// Counts distinct relative items across the whole run, nested ones included.
    /// </summary>
    internal const int MaxRelativeItems = 100_000;

    /// <summary>
    /// Used for connectors that give no pen of their own.
    /// </summary>
    private static readonly PdfPen DefaultPen = new(DeviceGray.Black, 0.75);

    private readonly DocumentSpec _spec;
    private readonly LayoutRun _run;
    private readonly Dictionary<ElementRef, List<LayoutFragment>> _fragments = [];
    private readonly List<ElementRef> _elements = [];
    private readonly List<RelativeSpec> _specs = [];
    private readonly HashSet<RelativeSpec> _seen = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<RelativeSpec, RelativePlaceSpec> _parents = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<RelativePlaceSpec> _placed = new(ReferenceEqualityComparer.Instance);
    private readonly List<LayoutDiagnostic> _diagnostics = [];
    private readonly Dictionary<ElementRef, object?> _sources = [];
    private readonly HashSet<ElementRef> _duplicates = [];

    // What the scan saw of each element. Allocated on first use.
    private List<ElementRef>? _linkTargets;
    private HashSet<ElementRef>? _linkTargetSet;
    private Dictionary<ElementRef, ArtifactPlace>? _artifactPlaces;

    private ReferenceResolver(DocumentSpec spec, LayoutRun run)
    {
        _spec = spec;
        _run = run;
    }

    public static void Resolve(DocumentSpec spec, LayoutRun run)
    {
        var resolver = new ReferenceResolver(spec, run);
        resolver.Collect();
        resolver.Complete();
    }

    /// <summary>
    /// With Begin, the caller feeds pages through CollectPage as they are laid out, then calls
    /// Complete. Resolve does both over every page.
    /// </summary>
    public static ReferenceResolver Begin(DocumentSpec spec, LayoutRun run) => new(spec, run);

    /// <summary>
    /// Fields are reported before placing, so under Strict a missing field target throws before
    /// anything is placed. Links are checked after placing because placed content adds link targets
    /// and fragments. Finish comes last because placing adds fragments.
    /// </summary>
    public void Complete()
    {
        ReportFields();
        ResolveSpecs();
        ReportLinks();
        Finish();
    }

    private void Collect()
    {
        for (int i = 0; i < _run.Pages.Count; i++)
        {
            CollectPage(i);
        }
    }

    public void CollectPage(int i)
    {
        var page = _run.Pages[i];
        int number = i + 1;

        // Page numbers are 1-based and indices 0-based. Built-in areas go in with user false, so
        // they are never listed among the element names.
        AddArea(ElementRef.Page, page, number, new Rect(0, 0, page.Size.Width, page.Size.Height));
        // Imported pages get no content or body area.
        if (page.Imported == null)
        {
            AddArea(ElementRef.ContentArea, page, number, page.ContentArea);
            AddArea(ElementRef.BodyArea, page, number, page.BodyArea);
        }
        if (page.HeaderArea is { } header)
        {
            AddArea(ElementRef.Header, page, number, header);
        }
        if (page.FooterArea is { } footer)
        {
            AddArea(ElementRef.Footer, page, number, footer);
        }
        foreach (var (name, rect) in page.Zones)
        {
            AddArea(ElementRef.Zone(name), page, number, rect);
        }

        var layers = new[] { page.Under, page.Decoration, page.Body, page.Absolute, page.Over };
        for (var l = 0; l < layers.Length; l++)
        {
            foreach (var drawn in layers[l])
            {
                // Body content maps to None, Under and Over map to Layer, and Absolute maps to
                // Other.
                Walk(drawn, page, number, LayoutAffine.Identity, PlaceOf(page, layers[l], drawn));
            }
        }
    }

    /// <summary>Where in the page a piece is laid out, as far as reading matters: not at all in the flow, in the header or footer bar, or on a layer.</summary>
    private static ArtifactPlace PlaceOf(LaidOutPage page, List<Drawn> list, Drawn item)
    {
        if (ReferenceEquals(list, page.Body))
        {
            return ArtifactPlace.None;
        }
        if (ReferenceEquals(list, page.Decoration))
        {
            // A decoration group whose vertical offset equals the content area's top counts as the
            // header. Anything else in that layer counts as the footer.
            return item is Group marked && marked.Dy == page.ContentArea.Y ? ArtifactPlace.Header : ArtifactPlace.Footer;
        }
        if (ReferenceEquals(list, page.Under) || ReferenceEquals(list, page.Over))
        {
            return ArtifactPlace.Layer;
        }
        return ArtifactPlace.Other;
    }

    private void AddArea(ElementRef area, LaidOutPage page, int number, Rect rect)
    {
        var box = LayoutBox.From(rect);
        Add(new LayoutFragment(area, number, page.Size, box, box), user: false);
    }

    private void Walk(Drawn drawn, LaidOutPage page, int number, LayoutAffine at, ArtifactPlace place = ArtifactPlace.None)
    {
        switch (drawn)
        {
            case Group group:
                var transform = at * LayoutAffine.Of(group);
                for (var i = 0; i < group.Items.Count; i++)
                {
                    Walk(group.Items[i], page, number, transform, place);
                }
                break;
            case AnchorMark anchor:
                foreach (var element in anchor.Refs)
                {
                    Add(anchor.Fragment(element, number, page.Size, at), user: true);
                    CheckSource(element, anchor.Source, number);
                    if (place != ArtifactPlace.None)
                    {
                        (_artifactPlaces ??= []).TryAdd(element, place);
                    }
                }
                if (anchor.Source is Node bearer && bearer.Hyperlink?.Target is { } target)
                {
                    AddLinkTarget(target);
                }
                if (anchor.Source is Node wide && wide.AreaLinks is { } areaLinks)
                {
                    // A placed line's parts each name their own destination.
                    foreach (var part in areaLinks)
                    {
                        if (part.Link.Target is { } partTarget)
                        {
                            AddLinkTarget(partTarget);
                        }
                    }
                }
                break;
            case TextLine line:
            {
                var runs = line.Runs;
                for (var i = 0; i < runs.Count; i++)
                {
                    if (runs[i].Inline?.Link?.Target is { } runTarget)
                    {
                        AddLinkTarget(runTarget);
                    }
                }
                break;
            }
            case RelativeMark relative:
                AddSpec(relative.Spec);
                break;
        }
    }

    /// <summary>
    /// Two different content sources under one id split a paragraph and mis-place every relative placement, connector and draw.
    /// Strictness decides whether that raises or is reported; either way it is flagged once.
    /// </summary>
    private void CheckSource(ElementRef element, object? source, int page)
    {
        // Ids that are absent, null sources and field sources never count. A second sighting of
        // the same source object is not a duplicate, so content placed on several fragments stays
        // one element.
        if (element.Id == null || source is null or FieldSpec || _duplicates.Contains(element))
        {
            return;
        }
        if (!_sources.TryGetValue(element, out var earlier))
        {
            _sources[element] = source;
            return;
        }
        if (!ReferenceEquals(earlier, source))
        {
            _duplicates.Add(element);
            Report(LayoutDiagnosticKind.DuplicateId, element,
                $"The id {element} is given to more than one element (again on page {page}), so placements, connectors and drawings relative to it pick among unrelated elements. " +
                "Give each element its own id, such as .Id($\"row-{{i}}\") in a loop, or a handle from .Ref(out …); in a template, name an element around the loop instead.");
        }
    }

    private void AddLinkTarget(ElementRef target)
    {
        // The set drops repeats; the list keeps first-seen order so link diagnostics follow layout
        // order.
        if ((_linkTargetSet ??= []).Add(target))
        {
            (_linkTargets ??= []).Add(target);
        }
    }

    /// <summary>
    /// Reports links whose targets were laid out only outside the reading order, which would leave the
    /// links without a structure destination (PDF/UA).
    /// </summary>
    private void ReportLinks()
    {
        if (_linkTargets == null)
        {
            return;
        }
        var index = _run.Structure?.Index;
        foreach (var target in _linkTargets)
        {
            // Fragments runs first, so a missing link target is reported even without a structure
            // index. Only id targets that have fragments and are absent from the index go on.
            if (Fragments(target, "A link") == null || index == null || target.Kind != ElementRefKind.Id || index.Find(target) != null)
            {
                continue;
            }
            // When nothing was recorded the result is null and falls to the last arm.
            var place = _artifactPlaces?.GetValueOrDefault(target);
            var where = place switch
            {
                ArtifactPlace.Header => "in the header",
                ArtifactPlace.Footer => "in the footer",
                ArtifactPlace.Layer => "on a layer",
                _ => "outside the reading order, such as content placed from a header or other decoration",
            };
            _diagnostics.Add(new LayoutDiagnostic(
                LayoutDiagnosticKind.UnsupportedStructure,
                target,
                $"A link goes to {target}, which is laid out only as an artifact ({where}), so the link has no structure destination, which PDF/UA requires. Link to an element of the flow."));
        }
    }

    private bool AddSpec(RelativeSpec spec)
    {
        // Checked before the limit, so a spec met again never counts toward it or throws.
        if (!_seen.Add(spec))
        {
            return false;
        }
        if (_specs.Count >= MaxRelativeItems)
        {
            throw new LayoutReferenceException(
                $"The document holds more than {MaxRelativeItems} placements, connectors and drawings relative to elements; {spec.Describe()} is one too many. " +
                "Place content in the flow or on a layer instead.");
        }
        _specs.Add(spec);
        return true;
    }

    private void Add(LayoutFragment fragment, bool user)
    {
        if (!_fragments.TryGetValue(fragment.Element, out var list))
        {
            list = [];
            _fragments.Add(fragment.Element, list);
            if (user)
            {
                // Names are offered in the order they are laid out, not the order they are asked for.
                _elements.Add(fragment.Element);
            }
        }
        // Ordered by page. Most elements are laid out one page at a time, so the new
        // fragment goes on the end; scan backwards rather than search.
        int at = list.Count;
        // Keeps fragments of one page in arrival order. For example, for pages [1,2,2,4] a new
        // page-2 fragment stops at position 3, giving [1,2,2,2,4].
        while (at > 0 && list[at - 1].PageNumber > fragment.PageNumber)
        {
            at--;
        }
        list.Insert(at, fragment);
    }

    // --- Relative placement, relative connectors and relative drawing ---

    private void ResolveSpecs()
    {
        // With no pages there is nothing to measure against, so relative items stay unresolved
        // without any diagnostic.
        if (_specs.Count == 0 || _run.Pages.Count == 0)
        {
            return;
        }
        // One context serves the measuring of every placement.
        var context = Context(_run.Pages[0]);
        int start = 0;
        while (start < _specs.Count)
        {
            // Each pass measures the content of the placements that arrived since the last one, before any of
            // them is placed, so a placement is free to place relative to an element inside another one's content:
            // whichever placement holds that element is placed first.
            var placements = new List<RelativePlaceSpec>();
            var provides = new Dictionary<RelativePlaceSpec, HashSet<ElementRef>>(ReferenceEqualityComparer.Instance);
            // The bound is re-read on every turn, so placements found inside content measured here
            // (added by Provided) are measured in the same pass, with their parents recorded
            // before ordering.
            for (int i = start; i < _specs.Count; i++)
            {
                if (_specs[i] is not RelativePlaceSpec place)
                {
                    continue;
                }
                placements.Add(place);
                // Seeded with the placement's own names, so content placed relative to a name it
                // gives itself is caught as a self-reference in Order.
                var provided = new HashSet<ElementRef>(place.Refs); // its own, with the refs of content measured for the first time
                // This measuring only finds the names and nested placements the content holds, so
                // the first page's width stands in. Each placement is measured again at its real
                // width in ResolvePlace.
                var width = place.WidthIn(_run.Pages[0].Size.Width, context.Text.Root.Size) ?? _run.Pages[0].Size.Width;
                var measured = Layouter.Measure(place.Content, width, double.PositiveInfinity, context, [place.Describe()], null, null, 0, true);
                List<Drawn> all = [.. measured.Items, .. measured.Absolute, .. measured.Overlays];
                foreach (var drawn in all)
                {
                    Provided(drawn, provided, place);
                }
                provides[place] = provided;
            }

            // Taken after measuring and before placing. Only specs that turn up while placed
            // content is walked are left for the next pass, and the loop ends once placing adds
            // none.
            var done = _specs.Count;
            foreach (var place in Order(placements, provides, _parents))
            {
                // Content of content that was never laid out leaves the placement unplaced all the same.
                if (!Orphaned(place))
                {
                    ResolvePlace(place);
                }
            }
            // Placing content may bring more relative items, which the next pass measures.
            start = done;
        }
        // Connectors and drawings are laid last, so that anchoring them to a placement's area sees where the placement went.
        foreach (var spec in _specs)
        {
            if (Orphaned(spec))
            {
                continue;
            }
            switch (spec)
            {
                case ConnectSpec connect:
                    ResolveConnect(connect);
                    break;
                case DrawSpec draw:
                    ResolveDraw(draw);
                    break;
                case DrawManySpec drawMany:
                    ResolveDrawMany(drawMany);
                    break;
            }
        }
    }

    /// <summary>True when the thing asks for content that was never laid out, so it stays unplaced.</summary>
    private bool Orphaned(RelativeSpec spec)
    {
        RelativeSpec s = spec;
        // The whole chain of spelling placements is walked. If any ancestor went unplaced because
        // its target was missing, the descendant is skipped silently, since the missing target was
        // already reported once.
        while (_parents.TryGetValue(s, out var up))
        {
            if (!_placed.Contains(up))
            {
                return true;
            }
            s = up;
        }
        return false;
    }

    /// <summary>The elements a piece of content kept a reference to, and the relative placements spelled inside it.</summary>
    private void Provided(Drawn drawn, HashSet<ElementRef> refs, RelativePlaceSpec place)
    {
        switch (drawn)
        {
            case Group group:
                for (var i = 0; i < group.Items.Count; i++)
                {
                    Provided(group.Items[i], refs, place);
                }
                break;
            case AnchorMark anchor:
                refs.UnionWith(anchor.Refs);
                break;
            case RelativeMark relative:
                if (AddSpec(relative.Spec))
                {
                    _parents[relative.Spec] = place;
                }
                break;
        }
    }

    /// <summary>Orders the placements so that each comes after those whose content holds its target; placements relative to one another in a circle throw.</summary>
    private static List<RelativePlaceSpec> Order(
        List<RelativePlaceSpec> placements,
        Dictionary<RelativePlaceSpec, HashSet<ElementRef>> provides,
        Dictionary<RelativeSpec, RelativePlaceSpec> parents)
    {
        // Which placements' content holds each element.
        var providers = new Dictionary<ElementRef, List<RelativePlaceSpec>>();
        foreach (var place in placements)
        {
            var references = provides[place];
            // A placement whose content holds its own target can never be placed, so this throws
            // even when Strict is off.
            if (references.Contains(place.Target))
            {
                throw new LayoutReferenceException(
                    $"Content placed relative to {place.Target} contains {place.Target} itself, so it cannot be placed. Place it relative to another element.")
                    { Elements = new[] { place.Target } };
            }
            foreach (var reference in references)
            {
                if (!providers.TryGetValue(reference, out var list))
                {
                    list = [];
                    providers.Add(reference, list);
                }
                list.Add(place);
            }
        }
        var state = new Dictionary<RelativePlaceSpec, int>(ReferenceEqualityComparer.Instance);
        var nameState = new Dictionary<ElementRef, int>(); // 2 once the placements holding it are ordered
        var ordered = new List<RelativePlaceSpec>(placements.Count);
        var stack = new List<Frame>();

        // Iterative depth-first topological sort, so deep chains of placements cannot overflow the
        // call stack. A state of 1 means on the stack and 2 means already in the result. The
        // placement whose content spelled a frame is visited first, then the placements whose
        // content holds the frame's target, and only then is the frame emitted.
        void Push(RelativePlaceSpec place)
        {
            List<RelativePlaceSpec>? deps = null;
            if (providers.TryGetValue(place.Target, out var list))
            {
                // Only the first frame to reach a target takes that target's providers. A frame
                // whose target is already at 2 has nothing left to wait for. One whose target is
                // still at 1 closes a loop through a name rather than through a placement.
                if (!nameState.TryGetValue(place.Target, out var at))
                {
                    nameState[place.Target] = 1;
                    deps = list;
                }
                else if (at == 1)
                {
                    // A reference of the content placed with it names it back: the direct cycle.
                    var start = stack.FindIndex(frame => frame.Dependencies != null && frame.Place.Target.Equals(place.Target));
                    var cycle = new List<RelativePlaceSpec>();
                    cycle.AddRange(stack.Skip(start + 1).Select(f => f.Place));
                    cycle.Add(place);
                    Cycle(cycle);
                }
            }
            state[place] = 1;
            // A parent counts only if it was measured in this pass. A parent from an earlier pass
            // has already been placed or skipped, so waiting on it here would add a frame for a
            // placement outside this list.
            var parent = parents.TryGetValue(place, out var up) && provides.ContainsKey(up) ? up : null;
            stack.Add(new Frame(place, deps, parent));
        }

        foreach (var start in placements)
        {
            if (state.ContainsKey(start))
            {
                continue;
            }
            Push(start);
            while (stack.Count > 0)
            {
                var top = stack[^1];
                RelativePlaceSpec? next;
                if (top.Parent != null)
                {
                    // The placement whose content spelled this one comes first.
                    var parent = top.Parent;
                    top.Parent = null;
                    next = parent;
                }
                else if (top.Dependencies != null && top.Next < top.Dependencies.Count)
                {
                    next = top.Dependencies[top.Next++];
                }
                else
                {
                    if (top.Dependencies != null)
                    {
                        nameState[top.Place.Target] = 2;
                    }
                    stack.RemoveAt(stack.Count - 1);
                    state[top.Place] = 2;
                    ordered.Add(top.Place);
                    continue;
                }
                // A state of 2 means already ordered, so the placement is skipped. A state of 1
                // means it is still on the stack, so following it again would loop.
                if (state.TryGetValue(next, out var s))
                {
                    if (s == 1)
                    {
                        // Placed relative to one another: the cycle goes from the placement back to itself.
                        var from = stack.FindIndex(frame => ReferenceEquals(frame.Place, next));
                        Cycle(stack.Skip(from).Select(f => f.Place).ToList());
                    }
                    continue;
                }
                Push(next);
            }
        }
        return ordered;
    }

    [DoesNotReturn]
    private static void Cycle(List<RelativePlaceSpec> cycle)
    {
        // For a cycle of A relative to x and B relative to y, this reads "x, which is placed
        // relative to y", and the message closes back on x.
        var text = string.Join(", which is placed relative to ", cycle.Select(p => p.Target.ToString()));
        throw new LayoutReferenceException(
            $"These placements depend on each other in a circle: content is placed relative to {text}, which is placed relative to {cycle[0].Target}. " +
            "Place one of them relative to an element of the flow.")
            { Elements = cycle.Select(p => p.Target).ToList() };
    }

    private PageContext Context(LaidOutPage page)
        => new(page, page.Info, page.ContentArea, _spec.Text, _run.Fields, page.Info.Number - 1);

    /// <summary>The laid-out pieces of an element, or null with a diagnostic when the element was never laid out.</summary>
    private List<LayoutFragment>? Fragments(ElementRef element, string what)
    {
        if (_fragments.TryGetValue(element, out var list) && list.Count > 0)
        {
            return list;
        }
        Report(LayoutDiagnosticKind.MissingTarget, element, element.Id != null
            ? $"{what} refers to {element}, but no element with that id was laid out. Name an element with .Id(\"{element.Id}\") or check the spelling."
            : $"{what} refers to {element.Name}, which was not laid out: it sits in content that was never shown, or the handle was taken in another document.");
        return null;
    }

    /// <summary>Reports each field that points at an element that was never laid out.</summary>
    private void ReportFields()
    {
        // Without both the fields and a snapshot, no field is checked.
        if (_run.Fields is not { } fields || _run.Snapshot is not { } snapshot)
        {
            return;
        }
        foreach (var (field, target) in fields.Missing(snapshot))
        {
            var message = field.Kind is FieldKind.HeadingText or FieldKind.HeadingPage or FieldKind.CaptionText
                ? $"The field {field.Name} names {target}, which is no heading or caption of the flow, so it shows nothing. " +
                  $"Name a heading or caption with .Id(…) right after adding it."
                : $"The field {field.Name} names {target}, which was never laid out, so it shows '??'. " +
                  $"Name an element with .Id(…) or .Ref(out …) right after adding it.";
            Report(LayoutDiagnosticKind.MissingTarget, target, message);
        }
    }

    private void Report(LayoutDiagnosticKind kind, ElementRef element, string message)
    {
        // Under Strict the first problem throws and later ones go unreported.
        if (_spec.Strict)
        {
            throw new LayoutReferenceException(message) { Elements = [element] };
        }
        _diagnostics.Add(new LayoutDiagnostic(kind, element, message));
    }

    private static IEnumerable<LayoutFragment> Select(List<LayoutFragment> list, TargetFragment fragment)
    {
        return fragment switch
        {
            TargetFragment.Last => [list[^1]],
            TargetFragment.Every => [.. list],
            _ => [list[0]],
        };
    }

    private static List<Drawn> Target(LaidOutPage page, ZOrder z) => z == ZOrder.Behind ? page.Under : page.Over;

    private void ResolvePlace(RelativePlaceSpec place)
    {
        if (Fragments(place.Target, place.Describe()) is not { } fragments)
        {
            return; // already reported
        }
        // Marked as placed before any fragment is laid, so placements spelled inside this content
        // are not treated as orphaned. This is reached only when the target has at least one
        // fragment.
        _placed.Add(place);
        foreach (var fragment in Select(fragments, place.Fragment))
        {
            var page = _run.Pages[fragment.PageIndex];
            var context = Context(page);
            var describe = new[] { place.Describe(), $"page {fragment.PageNumber}" };
            var box = place.Box == AnchorBox.Content ? fragment.ContentBounds : fragment.Bounds;
            var size = context.Text.Root.Size;
            double width = place.WidthIn(box.Width, size) ?? page.Size.Width;

            var measured = Layouter.Measure(place.Content, width, double.PositiveInfinity, context, describe, null, null, 0, true);

            // Content without a width of its own that is narrower than its laid width is shrink-wrapped
            // to the width it really uses and laid out again to that width. Content that fills its
            // width is not shrunk.
            if (place.Width == null && measured.UsedWidth + 1e-6 < width && measured.UsedWidth > 0)
            {
                width = measured.UsedWidth;
                measured = Layouter.Measure(place.Content, width, double.PositiveInfinity, context, describe, null, null, 0, true);
            }
            double height = measured.Height;

            // The content's baselines, so that its origin can name one of them.
            var (ascent, descent) = DrawnBounds.Baselines(measured.Items);

            // A box of the content's own size at 0,0, so Point gives the origin's offset inside
            // the content. For example, anchor px 100, OffsetX 10, origin at the centre of 80-wide
            // content (ox 40): x = 100 + 10 - 40 = 70.
            var origin = new LayoutFragment(place.Target, fragment.PageNumber, page.Size,
                new LayoutBox(0, 0, width, height), new LayoutBox(0, 0, width, height), ascent, descent);
            var (ox, oy) = origin.Point(place.Origin, AnchorBox.Border);

            var (px, py) = fragment.Point(place.Anchor, place.Box);
            double x = px + place.OffsetX.ToPoints(box.Width, size) - ox;
            double y = py + place.OffsetY.ToPoints(box.Height, size) - oy;
            if (place.ClampToPage)
            {
                // Min is applied before Max, so content wider or taller than the page is pinned to
                // the left or top edge at 0.
                x = Math.Max(0, Math.Min(x, page.Size.Width - width));
                y = Math.Max(0, Math.Min(y, page.Size.Height - height));
            }

            if (place.Refs.Count > 0)
            {
                // The placement's own names mark the content it lays out.
                measured.Items.Add(DrawnBounds.Mark(place.Refs, measured.Items, 0, ContentKind.Ink, new Rect(0, 0, width, height), null, new Rect(0, 0, width, height), place, false));
            }
            var group = new Group(measured.Items, x, y);
            var content = new Group([group, .. measured.Absolute, .. measured.Overlays], 0, 0);
            Target(page, place.ZOrder).Add(place.Wrap(content, new Rect(x, y, width, height)));
            page.Placed.Add(content);
            if (Footnotes.Refers(content))
            {
                page.Absolute.Add(new NoteAreaMark(new Rect(x, y, width, height)));
            }
            if (place.Avoid)
            {
                _run.Avoided.Add((fragment.PageIndex, new Rect(x, y, width, height), false));
            }
            // Anchors in the placed content are collected like those of the page.
            Walk(content, page, fragment.PageNumber, LayoutAffine.Identity);
        }
    }

    private void ResolveConnect(ConnectSpec connect)
    {
        // Both ends are looked up before testing, so each missing element gets its own report
        // unless Strict throws on the first.
        var froms = Fragments(connect.From, connect.Describe());
        var tos = Fragments(connect.To, connect.Describe());
        if (froms == null || tos == null)
        {
            return;
        }
        // Pairing is per page, in the order the two elements appear.
        var pairs = new List<(LayoutFragment From, LayoutFragment To)>();
        // Fragments come in page order. Only the first From fragment on a page is paired, with the
        // first To fragment on that page.
        foreach (var from in froms)
        {
            if (pairs.Count > 0 && pairs[^1].From.PageNumber == from.PageNumber)
            {
                continue;
            }
            if (tos.FirstOrDefault(t => t.PageNumber == from.PageNumber) is { } to)
            {
                pairs.Add((from, to));
            }
        }
        if (pairs.Count == 0)
        {
            // Reported against the To element.
            Report(LayoutDiagnosticKind.TargetsOnDifferentPages, connect.To,
                $"{connect.Describe()}: {connect.From} and {connect.To} never share a page, so there is nothing to connect. Keep them together, for example with KeepTogether.");
            return;
        }
        var chosen = connect.Fragment switch
        {
            TargetFragment.Last => new[] { pairs[^1] },
            TargetFragment.Every => (IEnumerable<(LayoutFragment, LayoutFragment)>)pairs,
            _ => new[] { pairs[0] },
        };
        foreach (var (from, to) in chosen)
        {
            var path = Connectors.Route(from, to, connect, _run.Pages[from.PageIndex].Size.Height);
            Target(_run.Pages[from.PageIndex], connect.ZOrder).Add(connect.Wrap(new ConnectorPaint(path, Connectors.Pen(connect.Pen ?? DefaultPen, connect.Arrow))));
        }
    }

    private void ResolveDraw(DrawSpec draw)
    {
        if (Fragments(draw.Target, draw.Describe()) is not { } fragments)
        {
            return;
        }
        foreach (var fragment in Select(fragments, draw.Fragment))
        {
            var page = _run.Pages[fragment.PageIndex];
            var callback = draw.Draw;
            // The delegate is copied to a local so the paint holds the callback and this
            // iteration's fragment, not the spec. The callback runs when the page is painted.
            Target(page, draw.ZOrder).Add(draw.Wrap(new ReferenceDrawPaint(canvas => callback(canvas, fragment), draw.Describe())));
        }
    }

    private void ResolveDrawMany(DrawManySpec draw)
    {
        var lists = new List<List<LayoutFragment>>(draw.Targets.Count);
        foreach (var element in draw.Targets)
        {
            // Stops at the first element that was never laid out, so only that one is reported.
            if (Fragments(element, draw.Describe()) is not { } fragments)
            {
                return;
            }
            lists.Add(fragments);
        }
        // One drawing on the first page where all of the elements are laid out; later occurrences of the first one are skipped.
        foreach (var anchor in lists[0])
        {
            var number = anchor.PageNumber;
            // Exactly one drawing is made; pages where any element is absent are passed over.
            var fragments = lists.Select(l => l.FirstOrDefault(f => f.PageNumber == number)).ToArray();
            if (fragments.Any(f => f == null))
            {
                continue;
            }
            var page = _run.Pages[number - 1];
            var callback = draw.Draw;
            Target(page, draw.ZOrder).Add(draw.Wrap(new ReferenceDrawPaint(canvas => callback(canvas, fragments!), draw.Describe())));
            return;
        }
        Report(LayoutDiagnosticKind.TargetsOnDifferentPages, draw.Targets[^1],
            $"{draw.Describe()}: the elements never all share a page, so there is nothing to draw.");
    }

    private void Finish()
    {
        // Occurrence numbers are known only once a list is complete.
        foreach (var list in _fragments.Values)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Set only here, once every fragment, including those from placed content, is in
                // its list.
                list[i].Index = i;
                list[i].Count = list.Count;
            }
        }
        _run.Result = new LayoutResult(
            [.. _run.Pages.Select(p => p.Info)],
            _fragments.ToDictionary(p => p.Key, p => (IReadOnlyList<LayoutFragment>)p.Value),
            _elements,
            _diagnostics);
    }

    private sealed class Frame
    {
        public Frame(RelativePlaceSpec place, List<RelativePlaceSpec>? dependencies, RelativePlaceSpec? parent)
        {
            Place = place;
            Dependencies = dependencies;
            Parent = parent;
        }

        public RelativePlaceSpec Place { get; }

        public List<RelativePlaceSpec>? Dependencies { get; }

        public int Next { get; set; }

        public RelativePlaceSpec? Parent { get; set; }
    }
}
