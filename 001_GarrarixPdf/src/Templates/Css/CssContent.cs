using System.Runtime.CompilerServices;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>A <c>content</c> property component (CSS 2.1/3).</summary>
internal abstract record CssContentItem;

/// <summary>A quoted string literal.</summary>
internal sealed record CssContentText(string Text) : CssContentItem;

/// <summary>A counter value rendered at that position.</summary>
internal sealed record CssContentCounter(string Name, NumberStyle? Style, bool Hidden, string Separator)
    : CssContentItem;

/// <summary>A named counter together with a value.</summary>
internal sealed record CssCounterChange(string Name, int Value);

/// <summary>
/// A named-string assignment. Its value is a list of content items rather than plain text, so it
/// may mix literals, counters, attributes and element text just as a content value does.
/// </summary>
internal sealed record CssStringSet(string Name, IReadOnlyList<CssContentItem> Value);

/// <summary>The value of an element attribute.</summary>
internal sealed record CssContentAttribute(string Name) : CssContentItem;

/// <summary>A counter referenced through an attribute of the element.</summary>
internal sealed record CssContentTarget(string Attribute, string Counter) : CssContentItem;

/// <summary>A leader marker; <see cref="Dots"/> tells whether it is dotted.</summary>
internal sealed record CssContentLeader(bool Dots) : CssContentItem;

/// <summary>A named string; <see cref="Last"/> selects its last value.</summary>
internal sealed record CssContentString(string Name, bool Last) : CssContentItem;

/// <summary>The text content of the element itself.</summary>
internal sealed record CssContentElementText : CssContentItem;

/// <summary>The <c>content</c> declaration of a pseudo-element.</summary>
internal sealed class CssContent(IReadOnlyList<CssContentItem> items, bool none)
{
    /// <summary>
    /// Kept as the list passed in, and Leader scans it on each read, so the first leader in this
    /// order is the one reported.
    /// </summary>
    public IReadOnlyList<CssContentItem> Items { get; } = items;
    /// <summary>
    /// Set independently of Items: nothing here keeps Items empty when None is true.
    /// </summary>
    public bool None { get; } = none;

    /// <summary>Marks whether the items have been mapped.</summary>
    public bool Mapped { get; set; }

    /// <summary>The leader of the first declared <c>leader()</c> in the content value, if any.</summary>
    public bool? Leader => Items.OfType<CssContentLeader>().Select(l => (bool?)l.Dots).FirstOrDefault();
}
