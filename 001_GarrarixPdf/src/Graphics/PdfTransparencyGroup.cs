using System;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>A transparency group attributes -- the <c>/Group</c> dictionary a Form XObject may carry.</summary>
/// <remarks>
/// <para>
/// A group is a Form XObject with this entry: the form is then <i>composited as one</i>
/// before it meets the backdrop, with the attributes below deciding how.
/// </para>
/// <para>
/// <c>/S /Transparency</c> is always written, and <see cref="PdfColorSpace"/> is what the
/// group paints in -- which a luminosity mask derives its luminosity from.
/// </para>
/// </remarks>
public sealed record class PdfTransparencyGroup(PdfColorSpace? ColorSpace = null, bool Isolated = false, bool Knockout = false)
{
    /// <summary>
    /// The space the group is composited in -- also the one a luminosity mask's group
    /// must name.
    /// </summary>
    public PdfColorSpace? ColorSpace { get; init; } = ColorSpace;

    /// <summary>
    /// Whether the group paints in a blank transparent layer rather than on the
    /// backdrop as it stands (<c>/I</c>) -- the ISOLATED form.
    /// </summary>
    public bool Isolated { get; init; } = Isolated;

    /// <summary>
    /// Whether members within the group knock out one another rather than blending
    /// (<c>/K</c>). Independent of <see cref="Isolated"/>.
    /// </summary>
    public bool Knockout { get; init; } = Knockout;

    /// <summary>Writes the group dictionary.</summary>
    internal PdfDictionary ToDictionary(PdfResourceWriter writer)
    {
        // /Type and /S are written for every group. Only the optional entries below depend on the
        // record's values.
        PdfDictionary dictionary = new()
        {
            { PdfName.Type, GraphicsNames.Group },
            { GraphicsNames.S, GraphicsNames.Transparency },
        };
        // /CS is omitted when no space is given. Such a group can still back an alpha mask, but a
        // luminosity mask rejects it.
        if (ColorSpace is not null) { dictionary.Add(GraphicsNames.CS, writer.WriteColorSpace(ColorSpace)); }
        // /I and /K default to false in PDF, so only a true value needs a key.
        if (Isolated) { dictionary.Add(GraphicsNames.I, PdfBoolean.True); }
        if (Knockout) { dictionary.Add(GraphicsNames.K, PdfBoolean.True); }
        return dictionary;
    }
}
