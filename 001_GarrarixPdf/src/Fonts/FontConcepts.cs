using System.Collections.Generic;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// A font's bounding box: the <c>FontBBox</c> of a PDF font descriptor, in 1000-unit em space.
/// </summary>
/// <param name="XMin">Left extent in em units.</param>
/// <param name="YMin">Descent in em units (negative below the baseline).</param>
/// <param name="XMax">Right extent in em units.</param>
/// <param name="YMax">Ascent in em units (positive above the baseline).</param>
public readonly record struct FontBoundingBox(int XMin, int YMin, int XMax, int YMax)
{
    /// <summary>Whether the box is the empty box <c>[0 0 0 0]</c> — no real bounds were derived.</summary>
    public bool IsEmpty => XMin == 0 && YMin == 0 && XMax == 0 && YMax == 0;
}

/// <summary>
/// One design axis of a font's variation space — a variable font's continuously
/// adjustable property, such as weight or width (<c>fvar</c>).
/// </summary>
/// <param name="Tag">The four-letter axis tag — <c>wght</c>, <c>wdth</c>, <c>opsz</c>, <c>ital</c>, <c>slnt</c>, or a font-specific tag.</param>
/// <param name="Name">The axis's human-readable name (its <c>name</c>-table name).</param>
/// <param name="Minimum">The smallest allowed coordinate, in the axis's own units.</param>
/// <param name="Default">The font's default coordinate on this axis.</param>
/// <param name="Maximum">The largest allowed coordinate.</param>
/// <param name="IsHidden">Whether the axis is hidden and a viewer's UI should not offer it directly.</param>
public sealed record FontVariationAxis(
    string Tag, string? Name, double Minimum, double Default, double Maximum, bool IsHidden);

/// <summary>
/// A named instance of a variable font — a predefined point, such as Light or Bold, that
/// names a fixed set of axis coordinates (<c>fvar</c>).
/// </summary>
/// <param name="Name">The instance's subfamily name.</param>
/// <param name="PostScriptName">The instance's PostScript name, or <see langword="null"/> when it has none.</param>
/// <param name="Settings">The coordinate of this instance on each axis it varies.</param>
public sealed record FontNamedInstance(
    string? Name, string? PostScriptName, IReadOnlyList<FontVariationSetting> Settings);

/// <summary>
/// One design-axis coordinate — a value for the axis named by an OpenType tag, in the
/// axis's own units, within its <see cref="FontVariationAxis.Minimum"/>/<see cref="FontVariationAxis.Maximum"/> range.
/// </summary>
/// <param name="Tag">The four-letter axis tag — <c>wght</c>, <c>wdth</c>, <c>opsz</c>, <c>ital</c> or <c>slnt</c>.</param>
/// <param name="Value">The coordinate, in the axis's own units.</param>
public readonly record struct FontVariationSetting(string Tag, double Value)
{
    /// <summary>Converts from a <c>(Tag, Value)</c> tuple — the form a variation is most often written in.</summary>
    public static implicit operator FontVariationSetting((string Tag, double Value) setting) =>
        new(setting.Tag, setting.Value);

    /// <summary>Makes a setting from a <c>(Tag, Value)</c> tuple, for callers that prefer a named call over a conversion.</summary>
    public static FontVariationSetting FromValueTuple((string Tag, double Value) setting) =>
        new(setting.Tag, setting.Value);
}
