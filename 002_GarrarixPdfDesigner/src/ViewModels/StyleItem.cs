namespace Garrarix.Pdf.Designer.ViewModels;

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;

/// <summary>
/// One style as the catalog shows it: its name, enough about it to pick between a dozen
/// similar paragraph styles, and a preview of what it looks like. A built-in style's
/// description and a custom style's lineage tell apart the styles that are almost, but not
/// quite, alike.
/// </summary>
public sealed partial class StyleItem : ObservableObject
{
    /// <summary>
    /// The preview scales the style's size by 1.1 and stays within these bounds. A 12 pt style
    /// previews at 13.2 pt, a 6 pt one at 10 and a 24 pt one at 18. The sample shares the lower
    /// bound but caps at 28.
    /// </summary>
    const double MaxPreviewSize = 18;
    const double MinPreviewSize = 10;

    /// <summary>Whether this style is the one the selection uses.</summary>
    [ObservableProperty] bool isSelectionStyle;

    /// <param name="info">The style this entry shows.</param>
    /// <param name="uses">How many paragraphs or text ranges name it.</param>
    public StyleItem(StyleInfo info, int uses)
    {
        ArgumentNullException.ThrowIfNull(info);
        Info = info;
        Uses = uses;
        // The preview is resolved here and again only in Update, so the getters below never
        // recompute it.
        Preview = TextStyleResolver.ResolveSettings(info.Effective);
    }

    /// <summary>This style.</summary>
    public StyleInfo Info { get; private set; }

    /// <summary>Fresh information about the same entry.</summary>
    /// <param name="info">The refreshed entry.</param>
    /// <param name="uses">The refreshed number of users.</param>
    /// <returns>Whether the display changed.</returns>
    public bool Update(StyleInfo info, int uses)
    {
        ArgumentNullException.ThrowIfNull(info);
        // An entry shows one key for its whole life, so a different key is rejected rather than
        // relabelling this entry.
        if (info.Key != Info.Key)
            throw new ArgumentException("The entry of " + Info.Key + " cannot show the style " + info.Key + ".", nameof(info));
        // When the count and every compared field match, nothing changes and no notification is
        // raised. Effective itself is not compared, so the preview is re-resolved only when a
        // compared field or the count differs.
        if (uses == Uses && SameSettings(info, Info)) return false;
        Info = info;
        Uses = uses;
        Preview = TextStyleResolver.ResolveSettings(info.Effective);
        // These are raised only after all three backing values are replaced, so handlers read the
        // new state. Every property derived from Info, Uses or Preview belongs in this list.
        // IsSelectionStyle is set apart and is not raised here.
        foreach (var name in new[] { nameof(Info), nameof(Uses), nameof(Name), nameof(IsReadOnly),
            nameof(Preview), nameof(PreviewSize), nameof(PreviewBold), nameof(PreviewItalic),
            nameof(PreviewUnderline), nameof(PreviewStrike), nameof(PreviewFamily),
            nameof(PreviewColor), nameof(PreviewAlign), nameof(SampleSize), nameof(Detail),
            nameof(UsesText), nameof(Description) })
            OnPropertyChanged(name);
        return true;
    }

    /// <summary>Whether two styles display the same settings.</summary>
    /// <param name="a">First style.</param>
    /// <param name="b">Second style.</param>
    /// <returns>True when they are the same information.</returns>
    public static bool SameSettings(StyleInfo a, StyleInfo b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return a.Key == b.Key && a.Name == b.Name && a.BasedOn == b.BasedOn &&
            a.Origin == b.Origin && a.ReadOnlyReason == b.ReadOnlyReason &&
            Same(a.Own, b.Own) && Same(a.Inherited, b.Inherited);
    }

    /// <summary>
    /// Equal counts plus every key of a found in b with the same value means both hold the same key
    /// set. Order does not matter.
    /// </summary>
    static bool Same(
        IReadOnlyDictionary<StyleProperty, string> a,
        IReadOnlyDictionary<StyleProperty, string> b) =>
        a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var v) && v == p.Value);

    /// <summary>The style's machine name.</summary>
    public string Key => Info.Key;
    /// <summary>The style's display name.</summary>
    public string Name => Info.Name;
    /// <summary>True for the document's own styles, false for built-in ones.</summary>
    public bool IsCustom => Info.IsCustom;
    /// <summary>Whether this entry cannot be changed yet.</summary>
    public bool IsReadOnly => !Info.CanEdit;
    /// <summary>How many paragraphs or text ranges name this style.</summary>
    public int Uses { get; private set; }
    /// <summary>
    /// What the style's settings resolve to. The preview, sample, and detail all read this one
    /// object instead of recomputing it.
    /// </summary>
    public ResolvedTextStyle Preview { get; private set; }

    /// <summary>The preview paragraph's point size.</summary>
    public double PreviewSize =>
        Math.Clamp(Preview.Size * 1.1, MinPreviewSize, MaxPreviewSize);
    /// <summary>The sample's point size.</summary>
    public double SampleSize =>
        Math.Clamp(Preview.Size * 1.25, MinPreviewSize, 28);
    /// <summary>Whether the preview paragraph is underlined.</summary>
    public bool PreviewUnderline => Preview.Underline;
    /// <summary>Whether the preview paragraph is struck through.</summary>
    public bool PreviewStrike => Preview.Strike;
    /// <summary>How the preview paragraph aligns.</summary>
    public string PreviewAlign => Preview.Align;
    /// <summary>Whether the preview paragraph is bold.</summary>
    public bool PreviewBold => Preview.Bold;
    /// <summary>Whether the preview paragraph is italic.</summary>
    public bool PreviewItalic => Preview.Italic;
    /// <summary>The font stack that matches <see cref="Preview"/>.</summary>
    public string PreviewFamily => Preview.FontFamily.ToLowerInvariant() switch
    {
        "times" or "times new roman" or "serif" => "Times New Roman, Georgia, serif",
        "courier" or "courier new" or "monospace" => "Courier New, Consolas, monospace",
        _ => "Inter, Segoe UI, Helvetica, Arial, sans-serif",
    };
    /// <summary>The preview paragraph's color.</summary>
    public string PreviewColor => Preview.Color;
    /// <summary>
    /// What tells this style from similar ones: a built-in style's description, or a custom
    /// style's base and how much it is used.
    /// </summary>
    public string Detail => IsCustom
        ? (Info.BasedOn is null ? string.Empty : "Based on " + Info.BasedOn + ". ") + UsesText
        : Info.BuiltIn.Description;
    /// <summary>How many texts name this style, in words a person reads.</summary>
    public string UsesText => Uses switch
    {
        0 => "Not used yet.",
        1 => "Used once.",
        _ => string.Create(
            CultureInfo.InvariantCulture, $"Used {Uses} times."),
    };

    /// <summary>
    /// One item's description for a screen reader: its name is spoken first, then what it is.
    /// </summary>
    public string Description => Name + (IsCustom ? " (custom style). " : " (built-in style). ") +
        Detail + (IsReadOnly ? " " + Info.ReadOnlyReason : string.Empty);
}
