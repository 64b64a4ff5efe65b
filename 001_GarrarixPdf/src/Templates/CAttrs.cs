namespace Garrarix.Pdf.Templates;

/// <summary>What a compiled attribute says about itself, asked of one that may not be written at all.</summary>
internal static class CAttrs
{
    /// <summary>True when the attribute is not written, or is written without a value: empty or blank.</summary>
    public static bool Missing(this CAttr? attribute)
        => attribute is null
           || attribute is { Bound: null, Expr: null } && string.IsNullOrWhiteSpace(attribute.Raw);
}
