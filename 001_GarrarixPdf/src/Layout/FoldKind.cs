namespace Garrarix.Pdf.Layout;

/// <summary>How a sheet is folded.</summary>
public enum FoldKind
{
    /// <summary>Bi fold.</summary>
    BiFold,
    /// <summary>Tri fold.</summary>
    TriFold,
    /// <summary>Zfold.</summary>
    ZFold,
}
