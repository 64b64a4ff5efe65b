namespace Garrarix.Pdf.Document;

using System.Collections;
using System.Linq;
using Garrarix.Pdf.Objects;

/// <summary>
/// Optional content — the layers /OCProperties declares. Obtained from <see
/// cref="PdfDocument.Layers" />.
/// </summary>
/// <remarks>
/// <para>
/// A layer is an optional content group: a named /OCG dictionary. Whether a given layer shows
/// is decided by optional content <i>configurations</i> — /OCProperties' /D is the default one
/// and /Configs lists alternatives — and by membership dictionaries, whose policies and
/// visibility expressions combine layers. Layers of which at most one may show form a
/// <i>radio-button group</i>.
/// </para>
/// <para>
/// A configuration that lacks /BaseState counts as /ON. Removing a layer takes it out of every
/// configuration's /ON, /OFF, /Locked, /Order, /RBGroups and /AS entries, so nothing is left
/// dangling.
/// </para>
/// </remarks>
public sealed class PdfLayerCollection : IReadOnlyList<PdfLayer>
{
    private static readonly PdfName Configs = PdfName.Of("Configs");
    private static readonly PdfName RBGroups = PdfName.Of("RBGroups");

    /// <summary>The nesting the configuration algorithms follow before they stop descending.</summary>
    private const int MaxOrderDepth = 32;

    /// <summary>
    /// Wrappers are keyed by object number, so reads keep returning the same instance.
    /// </summary>
    private readonly Dictionary<int, PdfLayer> _wrappers = [];

    internal PdfLayerCollection(PdfDocument document) => Document = document;

    internal PdfDocument Document { get; }

    /// <summary>The number of optional content groups the document defines.</summary>
    public int Count => List().Count;

    /// <summary>
    /// The default configuration — the one that applies when a viewer offers no other choice.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   Each call returns a new view over the same dictionary, and edits go to the document
    ///   directly, so there is nothing to write back. Reading it creates /OCProperties and its
    ///   default configuration when the document has none.
    ///   </para>
    /// </remarks>
    public PdfLayerConfiguration Default
        => new(this, Configuration(Properties(create: true)), isDefault: true);

    /// <summary>
    /// Every listed configuration — /Configs. Never the default: use <see cref="Default" />.
    /// </summary>
    public IReadOnlyList<PdfLayerConfiguration> Configurations
        => [.. (Properties(false)?.GetArray(Configs) ?? [])
            .Select(c => c.Resolve())
            .OfType<PdfDictionary>()
            .Select(c => new PdfLayerConfiguration(this, c, isDefault: false))];

    /// <summary>
    /// The radio-button groups the default configuration declares — each one an
    /// <see cref="IReadOnlyList{Layer}" /> of the layers of which at most one shows.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<PdfLayer>> RadioGroups
    {
        get
        {
            var groups = new List<IReadOnlyList<PdfLayer>>();
            // This reads only the default configuration, and reading never creates /OCProperties.
            foreach (var array in DefaultConfiguration()?.GetArray(RBGroups) ?? [])
            {
                if (array.Resolve() is not PdfArray group)
                {
                    continue;
                }
                // Entries that are not references, or that do not resolve to a /Type /OCG
                // dictionary, are left out of the group.
                groups.Add([.. group.OfType<PdfReference>().Select(Layer).OfType<PdfLayer>()]);
            }
            return groups;
        }
    }

    /// <summary>The layer at <paramref name="index" /> in document order.</summary>
    public PdfLayer this[int index] => List()[index];

    /// <summary>
    /// Create a layer and list it under the default configuration.
    /// </summary>
    /// <param name="name">The layer's name — the label a viewer's layer panel shows.</param>
    /// <param name="visibility">Under which viewing path the layer shows.</param>
    /// <param name="parent">
    ///   A layer already in this document to nest the new one under, or <see langword="null" />
    ///   for a top-level layer.</param>
    /// <returns>The new layer.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="name" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="visibility" /> is not a defined value.</exception>
    /// <exception cref="ArgumentException"><paramref name="parent" /> belongs to another document.</exception>
    public PdfLayer Add(string name, PdfLayerVisibility visibility = PdfLayerVisibility.Always, PdfLayer? parent = null)
    {
        // The parent is checked before anything is created, so a rejected parent leaves no orphan
        // layer object.
        parent?.CheckDocument(Document, nameof(parent));

        var layer = Create(name, visibility, out var order);
        if (parent is null)
        {
            order.Add(layer.Reference);
        }
        else
        {
            NestUnder(order, parent.Reference, layer.Reference);
        }
        return layer;
    }

    /// <summary>
    /// Create a layer inside the labelled <paramref name="group" /> — the heading a viewer's
    /// layer panel shows for that part of the document.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   The label is the first entry of an array in the default configuration's /Order, not
    ///   part of the layer, so the layer's own dictionary stays what the specification makes
    ///   it. The first layer added under a label appends that array to /Order; later ones join
    ///   it.
    ///   </para>
    /// </remarks>
    /// <param name="group">The group label.</param>
    /// <param name="name">The layer's name — the entry listed under the group's label.</param>
    /// <param name="visibility">Under which viewing path the layer shows.</param>
    /// <returns>The new layer.</returns>
    /// <exception cref="ArgumentNullException">
    ///   <paramref name="group" /> or <paramref name="name" /> is <see langword="null" />.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="visibility" /> is not a defined value.</exception>
    public PdfLayer AddToGroup(string group, string name, PdfLayerVisibility visibility = PdfLayerVisibility.Always)
    {
        // The group is checked before Create adds the layer object, so a null label leaves the
        // document untouched.
        ArgumentNullException.ThrowIfNull(group);

        var layer = Create(name, visibility, out var order);
        // Only top-level arrays of /Order are searched, and the first one whose label text matches
        // wins.
        var labelled = order
            .Select(item => item.Resolve())
            .OfType<PdfArray>()
            .FirstOrDefault(a => a.Count > 0 && Cos.Text(a[0]) == group);
        if (labelled is null)
        {
            labelled = new PdfArray { new PdfString(group) };
            order.Add(labelled);
        }
        labelled.Add(layer.Reference);
        return layer;
    }

    /// <summary>
    /// Declare a radio-button group — the layers of which at most one shows.
    /// </summary>
    /// <remarks>
    /// Switching one member on switches every other member off. The group keeps its first
    /// visible layer and turns the rest off under the default configuration.
    /// </remarks>
    /// <param name="layers">Two or more layers of this document.</param>
    /// <exception cref="ArgumentNullException"><paramref name="layers" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="layers" /> has fewer than two members, holds <see langword="null" />,
    ///   or names a layer of another document.</exception>
    public void AddRadioGroup(params PdfLayer[] layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (layers.Length < 2 || System.Array.Exists(layers, l => l is null))
        {
            throw new ArgumentException(
                "A radio-button group needs two or more layers.", nameof(layers));
        }
        foreach (var layer in layers)
        {
            layer.CheckDocument(Document, nameof(layers));
        }

        var configuration = Configuration(Properties(create: true));
        // Each call appends a new group, even when the same layers already form one.
        Array(configuration, RBGroups).Add(new PdfArray(layers.Select(l => (PdfObject)l.Reference)));

        // Keep the layer the configuration already shows and switch the rest off.
        var shown = layers.FirstOrDefault(l => l.IsVisible);
        foreach (var layer in layers)
        {
            if (layer != shown)
            {
                // Switching off never touches the other group members, so the group added above
                // cannot undo this.
                SetOn(configuration, layer.Reference, on: false);
            }
        }
    }

    /// <summary>
    /// Declare another optional content configuration — an alternative arrangement of the
    /// document's layers, e.g. an online view against a print view.
    /// </summary>
    /// <remarks>
    /// A new configuration starts from the default one: /BaseState, /ON, /OFF, /Locked, /Order
    /// and /RBGroups are copied as they stand, with the arrays of /Order and /RBGroups
    /// duplicated so editing one configuration leaves the other alone.
    /// </remarks>
    /// <param name="name">
    ///   The name a viewer's configuration picker shows.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="name" /> is <see langword="null" />.</exception>
    public PdfLayerConfiguration AddConfiguration(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var properties = Properties(create: true);
        var defaults = Configuration(properties);
        var configuration = new PdfDictionary { [DocumentNames.Name] = new PdfString(name) };
        foreach (PdfName key in new[]
        {
            DocumentNames.BaseState, DocumentNames.ON, DocumentNames.OFF,
            ViewerNames.Locked, DocumentNames.Order, RBGroups,
        })
        {
            if (defaults.Get(key) is { } value)
            {
                // Every array value is duplicated through Copy, including /ON, /OFF and /Locked.
                // Names and other values are shared.
                configuration[key] = Copy(value, 0, new OrderWalk());
            }
        }
        // The configuration is stored as an indirect object, which RemoveConfiguration deletes
        // when it takes it out.
        Array(properties, Configs).Add(Document.File.Objects.Add(configuration));
        return new PdfLayerConfiguration(this, configuration, isDefault: false);
    }

    /// <summary>
    /// Remove one of the alternative configurations — one a viewer's configuration picker would offer.
    /// </summary>
    /// <param name="configuration">A configuration of this document.</param>
    /// <returns>
    /// <see langword="true" /> if <paramref name="configuration" /> was one of this document's
    /// alternatives and was removed; <see langword="false" /> if it is the default or was already gone.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="configuration" /> is <see langword="null" />.</exception>
    public bool RemoveConfiguration(PdfLayerConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // The default configuration is never removed; only /Configs entries are.
        if (configuration.IsDefault || Properties(false)?.GetArray(Configs) is not { } configs)
        {
            return false;
        }
        for (var index = 0; index < configs.Count; index++)
        {
            // Entries are matched by dictionary identity, whether /Configs holds them directly or
            // through references.
            if (!ReferenceEquals(configs[index].Resolve(), configuration.Dictionary))
            {
                continue;
            }
            // Only an indirect entry owns an object that can be deleted.
            if (configs[index] is PdfReference reference)
            {
                Document.File.Objects.Remove(reference.Id.Number);
            }
            configs.RemoveAt(index);
            // An emptied /Configs is removed rather than left as [].
            if (configs.Count == 0)
            {
                Properties(create: false)!.Remove(Configs);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Create an optional content membership dictionary over a group of layers — the
    /// /OCMD a page carries for visibility controlled by a policy.
    /// </summary>
    /// <param name="policy">How the layers' states combine.</param>
    /// <param name="layers">
    ///   One or more layers of this document.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="layers" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException">
    ///   <paramref name="policy" /> is not a defined value, or <paramref name="layers" /> is empty,
    ///   holds <see langword="null" />, or names a layer of another document.
    /// </exception>
    public PdfLayerMembership CreateMembership(PdfLayerMembershipPolicy policy, params PdfLayer[] layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        if (!Enum.IsDefined(policy))
        {
            throw new ArgumentException("Unknown membership policy.", nameof(policy));
        }
        if (layers.Length == 0 || System.Array.Exists(layers, l => l is null))
        {
            throw new ArgumentException("A membership needs one or more layers.", nameof(layers));
        }
        foreach (var layer in layers)
        {
            layer.CheckDocument(Document, nameof(layers));
        }

        var dictionary = new PdfDictionary
        {
            [PdfName.Type] = PdfLayerMembership.MembershipType,
            [DocumentNames.OCGs] = new PdfArray(layers.Select(l => (PdfObject)l.Reference)),
            [DocumentNames.P] = PdfName.Of(PdfLayerMembership.PolicyName(policy)),
        };
        var reference = Document.File.Objects.Add(dictionary);
        return new PdfLayerMembership(Document, reference, dictionary);
    }

    /// <summary>
    /// Create an optional content membership dictionary carrying a visibility expression — the
    /// /OCMD form for logic the /P policies cannot say, e.g. draft AND NOT final.
    /// </summary>
    /// <param name="expression">The expression; its layers must belong to this document.</param>
    /// <exception cref="ArgumentNullException"><paramref name="expression" /> is <see langword="null" />.</exception>
    public PdfLayerMembership CreateMembership(PdfLayerExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        var dictionary = new PdfDictionary
        {
            [PdfName.Type] = PdfLayerMembership.MembershipType,
            [DocumentNames.OCGs] = new PdfArray(expression.Layers().Select(l => (PdfObject)l.Reference)),
            [DocumentNames.P] = PdfName.Of("AllOn"), // ignored once /VE is present
            [PdfLayerMembership.VisibilityExpression] = expression.ToPdfObject(Document, 0),
        };
        var reference = Document.File.Objects.Add(dictionary);
        return new PdfLayerMembership(Document, reference, dictionary);
    }

    /// <summary>
    /// Remove a layer from the document — from every configuration, group and radio group that
    /// names it, and from the page content too when asked to.
    /// </summary>
    /// <param name="layer">A layer of this document.</param>
    /// <param name="removeContent">
    /// Whether to take out the content that carries the layer as well.
    /// </param>
    /// <returns>
    /// <see langword="true" /> if the layer belonged to this document and was removed;
    /// <see langword="false" /> if it was already gone.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="layer" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException"><paramref name="layer" /> belongs to another document.</exception>
    public bool Remove(PdfLayer layer, bool removeContent = false)
    {
        ArgumentNullException.ThrowIfNull(layer);
        layer.CheckDocument(Document, nameof(layer));

        // Nothing is changed unless the layer is listed in /OCGs, even if some configuration still
        // names it.
        if (Properties(create: false) is not { } properties)
        {
            return false;
        }
        if (!Contains(properties.GetArray(DocumentNames.OCGs), layer.Reference))
        {
            return false;
        }

        Remove(properties.GetArray(DocumentNames.OCGs), layer.Reference);
        var configurations = new List<PdfDictionary>();
        if (properties.GetDictionary(DocumentNames.D) is { } defaults)
        {
            configurations.Add(defaults);
        }
        // /Configs entries that do not resolve to dictionaries are skipped.
        configurations.AddRange(properties.GetArray(Configs)?.Select(c => c.Resolve())
            .OfType<PdfDictionary>() ?? []);
        foreach (var configuration in configurations)
        {
            SetMember(configuration, DocumentNames.ON, layer.Reference, member: false);
            SetMember(configuration, DocumentNames.OFF, layer.Reference, member: false);
            SetMember(configuration, ViewerNames.Locked, layer.Reference, member: false);
            if (configuration.GetArray(DocumentNames.Order) is { } order)
            {
                RemoveFromOrder(order, layer.Reference, 0, new OrderWalk());
            }
            if (configuration.GetArray(RBGroups) is { } groups)
            {
                // The loop runs backwards so emptied groups can be removed in place. A group left
                // with a single member is kept.
                for (var i = groups.Count - 1; i >= 0; i--)
                {
                    if (groups[i].Resolve() is PdfArray group)
                    {
                        Remove(group, layer.Reference);
                        if (group.Count == 0)
                        {
                            groups.RemoveAt(i);
                        }
                    }
                }
                if (groups.Count == 0)
                {
                    configuration.Remove(RBGroups);
                }
            }
            // /AS categories stay in place even when this removal empties their /OCGs.
            foreach (var state in configuration.GetArray(ViewerNames.AS) ?? [])
            {
                if (state.Resolve() is PdfDictionary category
                    && category.GetArray(DocumentNames.OCGs) is { } members)
                {
                    Remove(members, layer.Reference);
                }
            }
        }

        // The cached wrapper is dropped, so a later object under the same number gets a new one.
        _wrappers.Remove(layer.Reference.Id.Number);
        PdfLayerRemoval.Run(Document, layer.Reference, removeContent);
        return true;
    }

    /// <summary>
    /// The first layer whose name is exactly <paramref name="name" />, or
    /// <see langword="null" /> when none is.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="name" /> is <see langword="null" />.</exception>
    public PdfLayer? Find(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return List().FirstOrDefault(layer => string.Equals(layer.Name, name, StringComparison.Ordinal));
    }

    /// <inheritdoc />
    public IEnumerator<PdfLayer> GetEnumerator() => List().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal static bool Contains(PdfArray? array, PdfReference reference)
        => array is not null && array.Any(item => item is PdfReference r && r.Equals(reference));

    /// <summary>
    /// Whether a layer shows when this configuration is in force — /ON and /OFF, with
    /// /BaseState deciding the layer's state when the configuration names neither.
    /// </summary>
    internal static bool IsOn(PdfDictionary? configuration, PdfReference reference)
        => DocumentNames.OFF.Equals(configuration?.GetName(DocumentNames.BaseState))
            ? Contains(configuration!.GetArray(DocumentNames.ON), reference)
            : !Contains(configuration?.GetArray(DocumentNames.OFF), reference);

    /// <summary>
    /// Add a layer to or take it out of one of the configuration's name arrays — a layer put
    /// into /ON leaves /OFF and the other way round, and an array emptied by a removal goes.
    /// </summary>
    internal static void SetMember(PdfDictionary configuration, PdfName key, PdfReference reference, bool member)
    {
        if (configuration.GetArray(key) is not { } array)
        {
            if (!member)
            {
                return;
            }
            array = Array(configuration, key);
        }
        if (member)
        {
            if (!Contains(array, reference))
            {
                array.Add(reference);
            }
            // Explicit naming, not "the default": the configuration's own /BaseState may be
            // what decides everything else, so an unnamed layer stays unnamed.
            if (key.Equals(DocumentNames.OFF) || key.Equals(DocumentNames.ON))
            {
                // Naming a layer in /ON takes it out of /OFF and the other way round, so a layer
                // is never listed in both. /Locked touches neither array.
                Remove(configuration.GetArray(key.Equals(DocumentNames.OFF)
                    ? DocumentNames.ON : DocumentNames.OFF), reference);
            }
        }
        else
        {
            Remove(array, reference);
            if (array.Count == 0)
            {
                // An array emptied by a removal is dropped rather than left as [].
                configuration.Remove(key);
            }
        }
    }

    internal PdfDictionary? DefaultConfiguration() => Properties(false)?.GetDictionary(DocumentNames.D);

    internal bool IsOn(PdfReference reference) => IsOn(DefaultConfiguration(), reference);

    /// <summary>
    /// Switch a layer on or off under the default configuration, leaving every configuration's
    /// interpretation otherwise intact.
    /// </summary>
    internal void SetOn(PdfReference reference, bool on)
    {
        // Without /OCProperties every layer already shows, so only an "off" creates them.
        if (Properties(create: !on) is { } properties)
        {
            SetOn(Configuration(properties), reference, on);
        }
    }

    /// <summary>
    /// Switch a layer on or off in a configuration — through /ON when /BaseState is /OFF and
    /// through /OFF otherwise. Switching a layer on switches the other members of every
    /// radio-button group it belongs to off; switching one off changes no one else.
    /// </summary>
    internal static void SetOn(PdfDictionary configuration, PdfReference reference, bool on)
    {
        // A configuration switches a layer through whichever array departs from its base state.
        // With /BaseState /OFF, "on" means membership of /ON. With any other base state, or none,
        // "off" means membership of /OFF.
        var baseOff = DocumentNames.OFF.Equals(configuration.GetName(DocumentNames.BaseState));
        SetMember(configuration, baseOff ? DocumentNames.ON : DocumentNames.OFF, reference,
            member: baseOff ? on : !on);
        if (!on)
        {
            return;
        }

        // Switching a radio-button member on switches the rest of its group off.
        foreach (var radioSet in configuration.GetArray(RBGroups) ?? [])
        {
            if (radioSet.Resolve() is not PdfArray group || !Contains(group, reference))
            {
                continue;
            }
            foreach (var member in group.OfType<PdfReference>().Where(m => !m.Equals(reference)).ToList())
            {
                // Each other member of the group is switched off. Under base OFF it leaves /ON;
                // otherwise it joins /OFF.
                SetMember(configuration, baseOff ? DocumentNames.ON : DocumentNames.OFF,
                    member, member: !baseOff);
            }
        }
    }

    internal void SetMember(PdfName key, PdfReference reference, bool member)
    {
        // Only adding a member needs /OCProperties to exist.
        if (Properties(member) is not { } properties)
        {
            return;
        }
        SetMember(Configuration(properties), key, reference, member);
    }

    /// <summary>
    /// Record the layer's visibility: print-only and view-only layers get /Usage /Print and
    /// /View states and ON-Event auto-state entries for viewing and printing, and a layer
    /// that always shows loses them. The layer is switched on unless it is print-only.
    /// </summary>
    internal void ApplyVisibility(PdfLayer layer, PdfLayerVisibility visibility)
    {
        var usage = layer.Dictionary.GetDictionary(ViewerNames.Usage);
        if (visibility is PdfLayerVisibility.Always)
        {
            // Only /Print and /View are taken out. Other /Usage entries stay, and /Usage goes only
            // when nothing is left in it.
            if (usage is not null)
            {
                usage.Remove(ViewerNames.Print);
                usage.Remove(ViewerNames.View);
                if (usage.Count == 0)
                {
                    layer.Dictionary.Remove(ViewerNames.Usage);
                }
            }
            SetAutoState(layer.Reference, ViewerNames.View, false);
            SetAutoState(layer.Reference, ViewerNames.Print, false);
            layer.IsVisible = true;
            return;
        }

        usage ??= new PdfDictionary();
        layer.Dictionary[ViewerNames.Usage] = usage;
        // Any value other than Always and PrintOnly is treated as view-only here: /Print OFF and
        // /View ON.
        bool print = visibility is PdfLayerVisibility.PrintOnly;
        usage[ViewerNames.Print] = new PdfDictionary { [ViewerNames.PrintState] = print ? DocumentNames.ON : DocumentNames.OFF };
        usage[ViewerNames.View] = new PdfDictionary { [ViewerNames.ViewState] = print ? DocumentNames.OFF : DocumentNames.ON };
        SetAutoState(layer.Reference, ViewerNames.View, true);
        SetAutoState(layer.Reference, ViewerNames.Print, true);
        // A print-only layer starts off on screen, and its /Print auto-state entry switches it on
        // when printing.
        layer.IsVisible = !print;
    }

    /// <summary>
    /// Maintain one ON-Event auto-state category in the default configuration's /AS.
    /// </summary>
    /// <param name="category">The /Usage names the category lists when it is created; the event itself when none are given.</param>
    internal void SetAutoState(PdfReference reference, PdfName @event, bool member, PdfArray? category = null)
    {
        // Removal never creates /OCProperties; only adding does.
        if (Properties(member) is not { } properties)
        {
            return;
        }
        var configuration = Configuration(properties);
        var states = configuration.GetArray(ViewerNames.AS);
        PdfDictionary? state = null;
        foreach (var item in states ?? [])
        {
            // Only the first category for an event is used.
            if (item.Resolve() is PdfDictionary candidate && @event.Equals(candidate.GetName(ViewerNames.Event)))
            {
                state = candidate;
                break;
            }
        }
        if (!member)
        {
            // Removing a membership leaves the category in /AS, even when its /OCGs ends up empty.
            Remove(state?.GetArray(DocumentNames.OCGs), reference);
            return;
        }

        if (state is null)
        {
            states ??= Array(configuration, ViewerNames.AS);
            // A new category lists only the name entries copied from the given array. With none,
            // it lists the event itself; for example, event /View gives /Category [/View].
            state = new PdfDictionary { [ViewerNames.Event] = @event, [ViewerNames.Category] = CopyNames(category) ?? [@event], [DocumentNames.OCGs] = new PdfArray(), };
            states.Add(state);
        }

        var members = Array(state, DocumentNames.OCGs);
        if (!Contains(members, reference))
        {
            members.Add(reference);
        }
    }

    internal PdfLayer Wrap(PdfReference reference, PdfDictionary dictionary)
    {
        // The cached wrapper is reused only while the same dictionary still stands behind the
        // object number. If the number now resolves to a different dictionary, a fresh wrapper
        // replaces the cached one.
        if (_wrappers.TryGetValue(reference.Id.Number, out var wrapper) && ReferenceEquals(wrapper.Dictionary, dictionary))
        {
            return wrapper;
        }
        wrapper = new PdfLayer(this, reference, dictionary);
        _wrappers[reference.Id.Number] = wrapper;
        return wrapper;
    }

    // MARK: ISO 32000-2 configuration algorithms

    /// <summary>
    /// The layer that contains this one in the configuration's /Order, or
    /// <see langword="null" /> for a layer listed at the outermost level — ISO 32000-2
    /// §8.11.4.2.
    /// </summary>
    internal PdfLayer? ParentOf(PdfLayer layer)
    {
        // The path needs two or more steps. The last step is the array holding the layer, and the
        // one before it gives the array and index of that nesting array. For /Order [A [B]], the
        // path for B is (Order, 1), (sub, 0), so the parent is Order[0], which is A.
        if (Locate(layer.Reference) is not { Count: >= 2 } path)
        {
            return null;
        }
        var parent = path[^1].Array;
        var (containing, index) = path[^2];
        // A labelled array is a group heading, not a child list, so a layer inside one has no
        // parent layer. An array at index 0 has no preceding reference to nest under.
        if (!IsLabelled(parent) && index > 0 && containing[index - 1] is PdfReference reference)
        {
            return Layer(reference);
        }
        return null;
    }

    /// <summary>
    /// The layers that nest under this one in the configuration's /Order — a sub-array with no
    /// label entry, ISO 32000-2 §8.11.4.2. Empty when the layer has no children.
    /// </summary>
    internal IReadOnlyList<PdfLayer> ChildrenOf(PdfLayer layer)
    {
        if (Locate(layer.Reference) is not { Count: >= 1 } path)
        {
            return [];
        }
        var (array, index) = path[^1];
        // Children are only an unlabelled array placed right after the layer. A labelled array in
        // that slot is a separate group.
        if (index + 1 >= array.Count || array[index + 1].Resolve() is not PdfArray children || IsLabelled(children))
        {
            return [];
        }
        return [.. children.OfType<PdfReference>().Select(Layer).OfType<PdfLayer>()];
    }

    /// <summary>
    /// The label of the innermost group the layer is listed in in the configuration's /Order,
    /// or <see langword="null" /> for a layer outside every labelled group.
    /// </summary>
    internal string? GroupOf(PdfLayer layer)
    {
        if (Locate(layer.Reference) is not { } path)
        {
            return null;
        }
        for (var i = path.Count - 1; i >= 0; i--)
        {
            if (IsLabelled(path[i].Array))
            {
                return Cos.Text(path[i].Array[0]);
            }
        }
        return null;
    }

    /// <summary>Whether the array carries a label — a string first entry, ISO 32000-2 §8.11.4.2.</summary>
    private static bool IsLabelled(PdfArray array)
        => array.Count > 0 && array[0].Resolve() is PdfString;

    /// <summary>
    /// A copy of an order entry — its arrays duplicated, everything else shared. The copy is
    /// its own array, so nesting under one layer cannot reach the node another takes from a
    /// loaded default.
    /// </summary>
    private static PdfObject Copy(PdfObject value, int depth, OrderWalk walk)
    {
        // Non-arrays are shared, not copied. An array past the depth cap, or one the walk will not
        // enter, is returned as it stands, so it stays shared with the source.
        if (value is not PdfArray array || depth >= MaxOrderDepth || !walk.Enter(array))
        {
            return value;
        }
        var copy = new PdfArray();
        foreach (var item in array)
        {
            copy.Add(Copy(item, depth + 1, walk));
        }
        return copy;
    }

    /// <summary>
    /// Nest the layer under <paramref name="parent" /> — into the unlabelled array that
    /// follows the parent, or into a new one inserted right after it.
    /// </summary>
    private static void NestUnder(PdfArray order, PdfReference parent, PdfReference child)
    {
        // Search /Order depth-first for the parent, entering each array once and no deeper
        // than the cap.
        var walk = new OrderWalk();
        var stack = new Stack<(PdfArray Array, int Depth)>();
        // /Order itself is entered first, so an array nested inside it that refers back to it is
        // not walked again.
        walk.Enter(order);
        stack.Push((order, 0));
        while (stack.Count > 0)
        {
            var (array, depth) = stack.Pop();
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is PdfReference item && item.Equals(parent))
                {
                    // Only an unlabelled array right after the parent holds its children. A
                    // labelled array there belongs to a group, so a new child array is inserted
                    // before it instead.
                    if (index + 1 < array.Count && array[index + 1].Resolve() is PdfArray sub
                        && !IsLabelled(sub))
                    {
                        sub.Add(child);
                    }
                    else
                    {
                        array.Insert(index + 1, new PdfArray { child });
                    }
                    return;
                }
                // Items at the depth cap are still checked against the parent, but arrays below
                // them are not entered.
                if (depth >= MaxOrderDepth)
                {
                    continue;
                }
                if (array[index].Resolve() is PdfArray nested && walk.Enter(nested))
                {
                    stack.Push((nested, depth + 1));
                }
            }
        }
        // No parent in /Order — append it at the top level with the layer nested under it.
        order.Add(parent);
        order.Add(new PdfArray { child });
    }

    /// <summary>
    /// Take every occurrence of the layer out of /Order, dropping nesting arrays it empties.
    /// </summary>
    private static void RemoveFromOrder(PdfArray order, PdfReference reference, int depth, OrderWalk walk)
    {
        var levelled = new List<PdfObject>();
        for (var index = 0; index < order.Count; index++)
        {
            var item = order[index];
            if (item is PdfReference r && r.Equals(reference))
            {
                // Removing a layer lifts the unlabelled sub-array that follows it into this level,
                // and the index skips past that sub-array. For example, removing A from [A [B C]
                // D] gives [B C D].
                if (index + 1 < order.Count && order[index + 1].Resolve() is PdfArray sub && !IsLabelled(sub))
                {
                    // Sub-layers rise to this level.
                    if (depth < MaxOrderDepth && walk.Enter(sub))
                    {
                        RemoveFromOrder(sub, reference, depth + 1, walk);
                    }
                    levelled.AddRange(sub);
                    index++;
                }
            }
            else
            {
                if (item.Resolve() is PdfArray sub && depth < MaxOrderDepth && walk.Enter(sub))
                {
                    RemoveFromOrder(sub, reference, depth + 1, walk);
                    // A nested array is dropped when the removal leaves it empty, or leaves only
                    // its label. For example, removing B from ["Group" B] drops the whole array.
                    if (sub.Count == 0 || (sub.Count == 1 && IsLabelled(sub)))
                    {
                        continue; // an emptied subtree is dropped, label and all
                    }
                }
                levelled.Add(item);
            }
        }
        if (levelled.Count != order.Count || !levelled.Zip(order).All(p => ReferenceEquals(p.First, p.Second)))
        {
            order.Clear();
            foreach (var item in levelled)
            {
                order.Add(item);
            }
        }
    }

    private static PdfArray Array(PdfDictionary dictionary, PdfName key)
    {
        if (dictionary.GetArray(key) is { } existing)
        {
            return existing;
        }
        var array = new PdfArray();
        dictionary[key] = array;
        return array;
    }

    private static PdfDictionary Configuration(PdfDictionary properties)
    {
        if (properties.GetDictionary(DocumentNames.D) is { } existing)
        {
            return existing;
        }
        // A new default configuration has no /BaseState, which counts as /ON.
        var configuration = new PdfDictionary();
        properties[DocumentNames.D] = configuration;
        return configuration;
    }

    private static void Remove(PdfArray? array, PdfReference reference)
    {
        if (array is null)
        {
            return;
        }
        // The loop runs backwards so every duplicate is removed, not just the first.
        for (var i = array.Count - 1; i >= 0; i--)
        {
            if (array[i] is PdfReference r && r.Equals(reference))
            {
                array.RemoveAt(i);
            }
        }
    }

    private static PdfArray? CopyNames(PdfArray? names)
    {
        if (names is null)
        {
            return null;
        }
        var copy = new PdfArray();
        foreach (var value in names)
        {
            if (value.Resolve() is PdfName name)
            {
                copy.Add(name);
            }
        }
        // A copy with no names becomes null, so the caller falls back to the event.
        return copy.Count > 0 ? copy : null;
    }

    private PdfLayer Create(string name, PdfLayerVisibility visibility, out PdfArray order)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!Enum.IsDefined(visibility))
        {
            throw new ArgumentOutOfRangeException(nameof(visibility), visibility, "Unknown layer visibility.");
        }

        var ocg = new PdfDictionary { [PdfName.Type] = DocumentNames.OCG, [DocumentNames.Name] = new PdfString(name) };
        var reference = Document.File.Objects.Add(ocg);
        var properties = Properties(create: true);
        Array(properties, DocumentNames.OCGs).Add(reference);
        // /Order is created on the default configuration if missing, so every new layer is listed
        // somewhere.
        order = Array(Configuration(properties), DocumentNames.Order);
        var layer = Wrap(reference, ocg);
        // Visibility is applied after /OCGs registration, because the auto-state and on/off steps
        // write into /OCProperties.
        ApplyVisibility(layer, visibility);
        return layer;
    }

    /// <summary>
    /// Unlike List, this also requires /Type /OCG, so references in /Order or /RBGroups to other
    /// objects yield null.
    /// </summary>
    private PdfLayer? Layer(PdfReference reference)
        => reference.Resolve() is PdfDictionary { } ocg
           && DocumentNames.OCG.Equals(ocg.GetName(PdfName.Type))
            ? Wrap(reference, ocg) : null;

    private List<(PdfArray Array, int Index)>? Locate(PdfReference reference)
    {
        if (DefaultConfiguration()?.GetArray(DocumentNames.Order) is not { } order)
        {
            return null;
        }
        List<(PdfArray, int)> path = [];
        var walk = new OrderWalk();
        bool Search(PdfArray array, int depth)
        {
            for (var index = 0; index < array.Count; index++)
            {
                // The match is tested before the depth cap, so a layer sitting at the cap is still
                // found. Only the first occurrence in depth-first order is reported, and only the
                // default configuration's /Order is searched.
                if (array[index] is PdfReference r && r.Equals(reference))
                {
                    path.Add((array, index));
                    return true;
                }
                if (depth >= MaxOrderDepth)
                {
                    continue;
                }
                if (array[index].Resolve() is PdfArray sub && walk.Enter(sub))
                {
                    path.Add((array, index));
                    if (Search(sub, depth + 1))
                    {
                        return true;
                    }
                    path.RemoveAt(path.Count - 1);
                }
            }
            return false;
        }
        walk.Enter(order);
        return Search(order, 0) ? path : null;
    }

    private PdfDictionary? Properties(bool create)
    {
        var catalog = Document.File.Catalog;
        if (catalog.GetDictionary(DocumentNames.OCProperties) is { } existing)
        {
            return existing;
        }
        if (!create)
        {
            return null;
        }
        // Start with an empty /OCGs; everything else is created on demand by the members above.
        var properties = new PdfDictionary { [DocumentNames.OCGs] = new PdfArray() };
        catalog[DocumentNames.OCProperties] = properties;
        return properties;
    }

    private List<PdfLayer> List()
    {
        var layers = new List<PdfLayer>();
        if (Properties(false)?.GetArray(DocumentNames.OCGs) is not { } ocgs)
        {
            return layers;
        }
        foreach (var value in ocgs)
        {
            // Entries that are not references, or that do not resolve to dictionaries, are
            // skipped, so Count can be smaller than the /OCGs array.
            if (value is PdfReference reference
                && reference.Resolve() is PdfDictionary ocg)
            {
                layers.Add(Wrap(reference, ocg));
            }
        }
        return layers;
    }
}
