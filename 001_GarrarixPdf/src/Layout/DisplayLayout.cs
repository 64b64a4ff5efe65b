using System.Globalization;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// Identifies a named element of a page: its content area, body area, header, footer,
/// or a zone the author has registered.
/// </summary>
/// <remarks>
/// References are comparable by value and can be used as dictionary keys; a zone with the
/// same name therefore always refers to the same element.
/// </remarks>
public sealed class ElementRef : IEquatable<ElementRef>
{
    /// <summary>
    /// Only the static members and factories create instances. Equality needs a non-null Id on both
    /// sides and the same Kind. Built-in references have a null Id, so each matches only itself;
    /// the single instance behind each static property is what makes ElementRef.Header ==
    /// ElementRef.Header hold.
    /// </summary>
    private ElementRef(string? id, string name, ElementRefKind kind)
    {
        Id = id;
        Name = name;
        Kind = kind;
    }

    /// <summary>The physical page.</summary>
    public static ElementRef Page { get; } = new(null, "Page", ElementRefKind.Page);

    /// <summary>The content area, which is the page less its margins.</summary>
    public static ElementRef ContentArea { get; } = new(null, "ContentArea", ElementRefKind.ContentArea);

    /// <summary>The area the body of a section occupies, which is the content area less its header and footer bands.</summary>
    public static ElementRef BodyArea { get; } = new(null, "BodyArea", ElementRefKind.BodyArea);

    /// <summary>The header band.</summary>
    public static ElementRef Header { get; } = new(null, "Header", ElementRefKind.Header);

    /// <summary>The footer band.</summary>
    public static ElementRef Footer { get; } = new(null, "Footer", ElementRefKind.Footer);

    /// <summary>Creates a reference to a zone the author has registered.</summary>
    /// <param name="name">The name a rendering pass resolves.</param>
    public static ElementRef Zone(string name)
    {
        // The null check comes first so a null name raises ArgumentNullException rather than the
        // ArgumentException of the white-space test.
        ArgumentNullException.ThrowIfNull(name);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A zone name needs at least one character other than white space.", nameof(name));
        }

        // Id and Name are both the zone name. Kind keeps Zone("x") apart from Named("x"): the Id
        // is the same but the Kind differs, so the two are not equal.
        return new ElementRef(name, name, ElementRefKind.Zone);
    }

    /// <summary>Gets the zone or element name, or <see langword="null"/> for the built-in and anonymous references.</summary>
    public string? Id { get; }

    /// <summary>Gets a description of the element, such as <c>Header</c> or the zone name.</summary>
    public string Name { get; }

    /// <summary>
    /// Takes part in equality and hashing alongside Id, and picks the text form: Zone('x') for
    /// zones, 'x' for named elements, and Name when Id is null.
    /// </summary>
    internal ElementRefKind Kind { get; }

    /// <summary>Implicitly converts a name into a reference to the element registered under that name.</summary>
    /// <param name="id">The element name, which must not be <see langword="null"/>, empty or white space.</param>
    /// <exception cref="ArgumentNullException"><paramref name="id"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="id"/> is empty or white space.</exception>
    public static implicit operator ElementRef(string id) => Named(id);

    /// <summary>Creates a reference to the element registered under the given name.</summary>
    /// <param name="id">The element name.</param>
    /// <returns>A reference to that element.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="id"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="id"/> is empty or white space.</exception>
    public static ElementRef Named(string id)
    {
        // Checked for null first for the same reason as in Zone, so null and blank input raise
        // different exception types.
        ArgumentNullException.ThrowIfNull(id);
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("An element id needs at least one character other than white space.", nameof(id));
        }

        // Names compare ordinally and are not trimmed: "Logo", "logo" and " Logo" are three
        // different elements.
        return new ElementRef(id, id, ElementRefKind.Element);
    }

    /// <summary>Creates a reference by the name under which an element is registered.</summary>
    /// <param name="id">The element name.</param>
    /// <returns>A reference to that element.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="id"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="id"/> is empty or white space.</exception>
    public static ElementRef FromString(string id) => Named(id);

    /// <summary>Determines whether two references name the same element.</summary>
    /// <param name="left">The first reference.</param>
    /// <param name="right">The second reference.</param>
    /// <returns><see langword="true"/> when both references name the same element.</returns>
    public static bool operator ==(ElementRef? left, ElementRef? right) =>
        left is null ? right is null : left.Equals(right);

    /// <summary>Determines whether two references name different elements.</summary>
    /// <param name="left">The first reference.</param>
    /// <param name="right">The second reference.</param>
    /// <returns><see langword="true"/> when the references name different elements.</returns>
    public static bool operator !=(ElementRef? left, ElementRef? right) => !(left == right);

    /// <summary>Creates an element reference with no id, so two such references never compare equal.</summary>
    /// <param name="name">A description of the reference, used as its text form.</param>
    internal static ElementRef Anonymous(string name) => new(null, name, ElementRefKind.Element);

    /// <summary>Determines whether this reference and another name the same element.</summary>
    /// <param name="other">The other reference.</param>
    /// <returns><see langword="true"/> when both references name the same element.</returns>
    public bool Equals(ElementRef? other) =>
        other is not null &&
        (ReferenceEquals(this, other) ||
         (Id is not null && other.Id is not null &&
          Kind == other.Kind && string.Equals(Id, other.Id, StringComparison.Ordinal)));

    /// <summary>Determines whether this reference and an object name the same element.</summary>
    /// <param name="obj">The other object.</param>
    /// <returns><see langword="true"/> when the object is a reference to the same element.</returns>
    public override bool Equals(object? obj) => Equals(obj as ElementRef);

    /// <summary>Gets a hash code consistent with <see cref="Equals(ElementRef)"/>.</summary>
    public override int GetHashCode() => Id is null ? RuntimeHelpers.GetHashCode(this) : HashCode.Combine(Kind, StringComparer.Ordinal.GetHashCode(Id));

    /// <summary>Gets a text form of the reference.</summary>
    public override string ToString() => Id is null ? Name : Kind == ElementRefKind.Zone ? $"Zone('{Id}')" : $"'{Id}'";
}

/// <summary>
/// A point of an element at which a line of an item can be pinned.
/// </summary>
/// <remarks>
/// A coordinate between zero and one refers to a fraction of the width or height of the
/// element, where zero is the top or left edge and one the bottom or right edge; values
/// beyond zero and one extend past an edge. <see cref="FirstBaseline"/> and
/// <see cref="LastBaseline"/> refer to baselines of text instead.
/// </remarks>
public readonly record struct AnchorPoint
{
    /// <summary>
    /// Private so that points come only from At, the baseline factories and FromAnchor. Baseline
    /// points store Y as 1, which ToString leaves out; their vertical position comes from the
    /// baseline named by Line.
    /// </summary>
    private AnchorPoint(double x, double y, AnchorLine line)
    {
        X = x;
        Y = y;
        Line = line;
    }

    /// <summary>The horizontal position of the constrained item's line.</summary>
    public double X { get; }

    /// <summary>The vertical position of the constrained item's line.</summary>
    public double Y { get; }

    /// <summary>The line of the constrained item placed at the point.</summary>
    public AnchorLine Line { get; }

    /// <summary>
    /// Creates an anchor point given as fractions of the element's edges.
    /// </summary>
    /// <param name="x">The horizontal fraction; <c>0</c> is the left edge, <c>1</c> the right.</param>
    /// <param name="y">The vertical fraction; <c>0</c> is the top edge, <c>1</c> the bottom.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="x"/> or <paramref name="y"/> is not finite.</exception>
    public static AnchorPoint At(double x, double y) => new(Fraction(x, nameof(x)), Fraction(y, nameof(y)), AnchorLine.Box);

    /// <summary>
    /// Creates an anchor point on the first text baseline of the element; <paramref name="x"/> is
    /// again a fraction of its width.
    /// </summary>
    /// <param name="x">The horizontal fraction; <c>0</c> the left edge, <c>1</c> the right.</param>
    public static AnchorPoint FirstBaseline(double x = 0) => new(Fraction(x, nameof(x)), 1, AnchorLine.FirstBaseline);

    /// <summary>
    /// Creates an anchor point on the last text baseline of the element; <paramref name="x"/> is
    /// again a fraction of its width.
    /// </summary>
    /// <param name="x">The horizontal fraction; <c>0</c> the left edge, <c>1</c> the right.</param>
    public static AnchorPoint LastBaseline(double x = 0) => new(Fraction(x, nameof(x)), 1, AnchorLine.LastBaseline);

    /// <summary>Converts an <see cref="Anchor"/> to the equivalent point of a unit square.</summary>
    /// <param name="anchor">The anchor.</param>
    /// <returns>The corresponding point.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="anchor"/> is not a known anchor.</exception>
    public static AnchorPoint FromAnchor(Anchor anchor) => anchor switch
    {
        Anchor.TopLeft => new AnchorPoint(0, 0, AnchorLine.Box),
        Anchor.TopCenter => new AnchorPoint(0.5, 0, AnchorLine.Box),
        Anchor.TopRight => new AnchorPoint(1, 0, AnchorLine.Box),
        Anchor.LeftMiddle => new AnchorPoint(0, 0.5, AnchorLine.Box),
        Anchor.Center => new AnchorPoint(0.5, 0.5, AnchorLine.Box),
        Anchor.RightMiddle => new AnchorPoint(1, 0.5, AnchorLine.Box),
        Anchor.BottomLeft => new AnchorPoint(0, 1, AnchorLine.Box),
        Anchor.BottomCenter => new AnchorPoint(0.5, 1, AnchorLine.Box),
        Anchor.BottomRight => new AnchorPoint(1, 1, AnchorLine.Box),
        _ => throw new ArgumentOutOfRangeException(nameof(anchor), anchor, "Unknown anchor."),
    };

    /// <summary>Converts an <see cref="Anchor"/> to the equivalent point of a unit square.</summary>
    /// <param name="anchor">The anchor.</param>
    /// <returns>The corresponding point.</returns>
    public static implicit operator AnchorPoint(Anchor anchor) => FromAnchor(anchor);

    /// <summary>Gets a C#-like description of the point.</summary>
    public override string ToString() => Line switch
    {
        AnchorLine.FirstBaseline => string.Create(CultureInfo.InvariantCulture, $"FirstBaseline({X:0.###})"),
        AnchorLine.LastBaseline => string.Create(CultureInfo.InvariantCulture, $"LastBaseline({X:0.###})"),
        _ => string.Create(CultureInfo.InvariantCulture, $"At({X:0.###}, {Y:0.###})"),
    };

    /// <summary>
    /// Only NaN and the infinities are rejected; -0.25 or 1.5 pass, as values beyond zero and one
    /// reach past an edge. Example: At(1.5, 0) puts the line half the element's width beyond its
    /// right edge.
    /// </summary>
    private static double Fraction(double value, string name)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "An anchor fraction must be a finite number.");
        }

        return value;
    }
}
