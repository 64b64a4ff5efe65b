namespace Garrarix.Pdf.Templates;

/// <summary>
/// What an expression can read while the renderer evaluates it: the names bound by loops and components, innermost
/// first, then the data under the template's model name, then the members of the data itself.
/// </summary>
/// <remarks>A scope never changes: binding a name makes a new scope over the old one.</remarks>
internal sealed class Scope
{
    private readonly Scope? _outer;
    private readonly string? _name;
    private readonly object? _value;
    private readonly string? _alias;

    /// <summary>The scope of a whole render, over <paramref name="data"/>, which the name <paramref name="alias"/> also
    /// reads.</summary>
    public Scope(RenderState state, object? data, string? alias = null)
    {
        State = state;
        Root = data;
        _alias = alias;
    }

    private Scope(Scope from, Scope? outer, string? name, object? value, Scope? caller)
    {
        _outer = outer;
        _name = name;
        _value = value;
        State = from.State;
        Root = from.Root;
        _alias = from._alias;
        Caller = caller;
    }

    /// <summary>The state of the render.</summary>
    public RenderState State { get; }

    /// <summary>The data the render was given.</summary>
    public object? Root { get; }

    /// <summary>Inside a component, the scope it was used in, which a caller-scoped slot reads; else null.</summary>
    public Scope? Caller { get; }

    /// <summary>This scope with <paramref name="name"/> bound to <paramref name="value"/>, hiding any outer one.</summary>
    public Scope With(string name, object? value) => new(this, this, name, value, Caller);

    /// <summary>The scope a component's body starts from: the data alone, without the names bound around the use, and
    /// this scope remembered as the caller.</summary>
    public Scope ForComponent() => new(this, null, null, null, this);

    /// <summary>Reads the name <paramref name="name"/>; false when nothing in scope has it.</summary>
    public bool TryGet(string name, out object? value) => TryGet(name, null, out value);

    /// <summary>Reads the name <paramref name="name"/>, a member of the data read through <paramref name="site"/>.</summary>
    public bool TryGet(string name, MemberSite? site, out object? value)
    {
        for (var scope = this; scope is not null; scope = scope._outer)
        {
            if (scope._name is not null && string.Equals(scope._name, name, StringComparison.Ordinal))
            {
                value = scope._value;
                return true;
            }
        }

        if (_alias is not null && string.Equals(_alias, name, StringComparison.Ordinal))
        {
            value = TemplateValues.Normalize(Root);
            return true;
        }

        bool found;
        value = site is not null && Root is not null ? site.Read(Root, out found) : TemplateValues.Member(Root, name, out found);
        return found;
    }
}
