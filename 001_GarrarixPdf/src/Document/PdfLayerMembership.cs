using System.Globalization;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>The combination a membership object uses (its /P entry).</summary>
public enum PdfLayerMembershipPolicy
{
    AnyOn,
    AllOn,
    AnyOff,
    AllOff
}

/// <summary>
/// A membership object: content is shown while the object's policy holds over its layers, or
/// while the expression of its /VE holds when there is one.
/// </summary>
public sealed class PdfLayerMembership : PdfOptionalContent
{
    internal PdfLayerMembership(PdfDocument document, PdfReference reference, PdfDictionary dictionary)
        : base(document, reference, dictionary)
    {
    }

    /// <summary>
    /// A missing or unrecognised /P reads as AnyOn.
    /// </summary>
    public PdfLayerMembershipPolicy Policy => Dictionary.GetName(DocumentNames.P)?.ToString() switch
    {
        "AllOn" => PdfLayerMembershipPolicy.AllOn,
        "AnyOff" => PdfLayerMembershipPolicy.AnyOff,
        "AllOff" => PdfLayerMembershipPolicy.AllOff,
        _ => PdfLayerMembershipPolicy.AnyOn
    };

    /// <summary>The layers the membership refers to; entries of any other type are left out.</summary>
    public IReadOnlyList<PdfLayer> Layers
    {
        get
        {
            List<PdfLayer> result = [];
            PdfObject value = Dictionary[DocumentNames.OCGs];
            // /OCGs may be an array, a reference to one, or a single reference to a group.
            // Anything else gives no layers.
            PdfArray items = value?.Resolve() is PdfArray array ? array : value is PdfReference reference ? [reference] : [];
            foreach (PdfObject item in items)
            {
                // Direct dictionaries are skipped, because a layer needs a reference to be
                // identified.
                if (item is PdfReference layerReference && layerReference.Resolve() is PdfDictionary group
                    && DocumentNames.OCG.Equals(group.GetName(PdfName.Type)))
                {
                    result.Add(Document.Layers.Wrap(layerReference, group));
                }
            }
            return result;
        }
    }

    /// <summary>The /VE expression; null when absent or not readable.</summary>
    public PdfLayerExpression? Expression => PdfLayerExpression.Read(Document, Dictionary[VisibilityExpression]);

    /// <summary>
    /// The expression, when readable, takes precedence over the policy. The count is formatted with
    /// the invariant culture.
    /// </summary>
    public override string ToString()
        => Expression is { } expression
            ? $"Membership {expression}"
            : string.Create(CultureInfo.InvariantCulture, $"Membership {Policy} of {Layers.Count} layer(s)");

    /// <summary>
    /// The inverse of Policy. Every unknown value falls back to AnyOn.
    /// </summary>
    internal static string PolicyName(PdfLayerMembershipPolicy policy) => policy switch
    {
        PdfLayerMembershipPolicy.AllOn => "AllOn",
        PdfLayerMembershipPolicy.AnyOff => "AnyOff",
        PdfLayerMembershipPolicy.AllOff => "AllOff",
        _ => "AnyOn"
    };

    internal static readonly PdfName MembershipType = PdfName.Of("OCMD");
    internal static readonly PdfName VisibilityExpression = PdfName.Of("VE");
}
