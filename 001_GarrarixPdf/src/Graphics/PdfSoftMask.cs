using System;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>A soft mask -- per-pixel transparency, the one thing everything else cannot say.</summary>
/// <remarks>
/// A constant alpha is one number for a whole layer; a soft mask says how much paint lands
/// at each point, read from either the luminosity or the alpha of a form.
/// </remarks>
public sealed class PdfSoftMask : PdfGraphicsObject
{
    private readonly bool _luminosity;

    /// <summary>
    /// This is private so every mask passes through a validating factory. A null group is reserved
    /// for None.
    /// </summary>
    private PdfSoftMask(PdfFormXObject? group, bool luminosity, PdfColor? backdrop, PdfFunction? transfer)
    {
        Group = group;
        _luminosity = luminosity;
        Backdrop = backdrop;
        TransferFunction = transfer;
    }

    /// <summary>The mask form, or <c>null</c> for <see cref="None"/>.</summary>
    public PdfFormXObject? Group { get; }

    /// <summary>Whether this is <see cref="None"/> -- the entry that turns a mask off.</summary>
    public bool IsNone => Group is null;

    /// <summary>Whether the mask's LUMINOSITY is read as opacity rather than its alpha.</summary>
    public bool IsLuminosity => _luminosity;

    /// <summary>The backdrop behind the group, or <c>null</c> for none (luminosity only).</summary>
    public PdfColor? Backdrop { get; }

    /// <summary>The function the mask values pass through, or <c>null</c> for none.</summary>
    public PdfFunction? TransferFunction { get; }

    /// <summary>
    /// A luminosity mask -- the form's LUMINOSITY is the opacity, so a white writes through
    /// and a black hides. This is what a gradient wants, and it is why a GRAYSCALE
    /// gradient's opacity needs no colour space to carry it.
    /// </summary>
    /// <param name="group">The mask form. Its <see cref="PdfFormXObject.Group"/> must name a colour space.</param>
    /// <param name="backdrop">
    /// The colour that stands where the form paints <i>nothing</i>, in the group's colour
    /// space; <c>null</c> for none.
    /// </param>
    /// <exception cref="ArgumentException">
    /// The group names no colour space, the backdrop is in a different one, or the
    /// transfer function is not one input to one output.
    /// </exception>
    public static PdfSoftMask Luminosity(PdfFormXObject group, PdfColor? backdrop = null, PdfFunction? transferFunction = null)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Both a form without a /Group and a group without a colour space come out null here and
        // throw below.
        PdfColorSpace? space = group.Group?.ColorSpace;
        if (space is null)
        {
            throw new ArgumentException("A luminosity mask needs a form whose Group names a colour space.", nameof(group));
        }
        // The backdrop's space is compared by reference. An equal space built as a separate
        // instance is rejected.
        if (backdrop is { } b && !ReferenceEquals(b.ColorSpace, space))
        {
            throw new ArgumentException("The backdrop must be in the group's colour space.", nameof(backdrop));
        }
        CheckTransfer(transferFunction);
        return new PdfSoftMask(group, luminosity: true, backdrop, transferFunction);
    }

    /// <summary>
    /// An alpha mask -- the form's ALPHA is the opacity, whatever it paints. Use this for a
    /// form whose <i>alpha</i> is the amount: vector art with real transparency in it,
    /// where a luminosity conversion would read an anti-aliased edge as gray rather than
    /// as partial opacity.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The group has no transparency <c>/Group</c> of its own, or the transfer function
    /// is not one input to one output.
    /// </exception>
    public static PdfSoftMask Alpha(PdfFormXObject group, PdfFunction? transferFunction = null)
    {
        ArgumentNullException.ThrowIfNull(group);
        if (group.Group is null)
        {
            throw new ArgumentException("A soft mask needs a form with a transparency Group.", nameof(group));
        }
        CheckTransfer(transferFunction);
        // An alpha mask never carries a backdrop. /BC applies only to a luminosity mask.
        return new PdfSoftMask(group, luminosity: false, backdrop: null, transferFunction);
    }

    /// <summary>
    /// A luminosity mask painted by <paramref name="gradient"/>, whose BOX is
    /// <paramref name="bounds"/>.
    /// </summary>
    public static PdfSoftMask FromGradientOpacity(PdfGradientBrush gradient, PdfRectangle bounds)
        => FromGradientOpacity(gradient, bounds, bounds);

    /// <summary>
    /// As above with the gradient's frame of reference distinct from the mask's box.
    /// </summary>
    internal static PdfSoftMask FromGradientOpacity(PdfGradientBrush gradient, PdfRectangle bounds, PdfRectangle geometry)
    {
        // In the public overload, bounds serves as both the form's box and the gradient's frame.
        ArgumentNullException.ThrowIfNull(gradient);

        // The mask is in DeviceGray because an opacity is one scalar.
        var form = new PdfFormXObject(bounds)
        {
            Group = new PdfTransparencyGroup(DeviceColorSpace.Gray),
        };

        // The gradient's pattern matrix, applied as a CTM concat.
        PdfMatrix matrix = gradient.ShadingMatrix(geometry, bounds);
        // An identity matrix writes no transform at all, so a default gradient adds nothing to the
        // stream.
        if (!matrix.IsIdentity)
        {
            form.Canvas.Transform(matrix);
        }

        // The shading is built from the same matrix that was applied to the canvas, and in its
        // luminosity form.
        form.Canvas.PaintShading(gradient.ShadingFor(matrix, bounds, luminosity: true));

        // The form's group is DeviceGray, so the colour-space check in Luminosity passes. No
        // backdrop is given, so the reference check does not run.
        return Luminosity(form);
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        // Only None has a null group, and it is written as the name /None instead of a mask
        // dictionary.
        if (Group is null)
        {
            return GraphicsNames.None;
        }

        PdfDictionary dictionary = new()
        {
            { PdfName.Type, GraphicsNames.Mask },
            { GraphicsNames.S, _luminosity ? GraphicsNames.Luminosity : GraphicsNames.Alpha },
            { GraphicsNames.G, writer.Write(Group) },
        };
        if (Backdrop is { } backdrop)
        {
            PdfColor color = backdrop;
            // /BC has one number per component of the backdrop. Luminosity made sure the backdrop
            // is in the group's space.
            double[] comps = new double[color.ComponentCount];
            color.CopyTo(comps);
            dictionary.Add(GraphicsNames.BC, PdfValues.Numbers(comps));
        }
        if (TransferFunction is not null)
        {
            dictionary.Add(GraphicsNames.TR, writer.Write(TransferFunction));
        }
        return dictionary;
    }

    private static void CheckTransfer(PdfFunction? function)
    {
        // Null passes, meaning no transfer function. Anything that is not exactly one input to one
        // output throws.
        if (function is not null && (function.InputCount != 1 || function.OutputCount != 1))
        {
            throw new ArgumentException("A transfer function maps one input to one output.", nameof(function));
        }
    }

    /// <summary>The mask that turns soft masking off (<c>/SMask /None</c>).</summary>
    public static PdfSoftMask None { get; } = new PdfSoftMask(null, luminosity: false, backdrop: null, transfer: null);
}
