namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>The GSUB and GPOS lookup type numbers.</summary>
internal static class OtlTypes
{
    public const int SubstSingle = 1;
    public const int SubstMultiple = 2;
    public const int SubstAlternate = 3;
    public const int SubstLigature = 4;
    public const int SubstContext = 5;
    public const int SubstChainContext = 6;
    /// <summary>
    /// Extension wraps a subtable of another type, so ApplyGsub never sees this value.
    /// </summary>
    public const int SubstExtension = 7;
    public const int SubstReverseChain = 8;

    /// <summary>
    /// GPOS numbering restarts at 1, so a type number alone does not tell which table it belongs
    /// to.
    /// </summary>
    public const int PosSingle = 1;
    public const int PosPair = 2;
    public const int PosCursive = 3;
    public const int PosMarkToBase = 4;
    public const int PosMarkToLigature = 5;
    public const int PosMarkToMark = 6;
    public const int PosContext = 7;
    public const int PosChainContext = 8;
    public const int PosExtension = 9;
}
