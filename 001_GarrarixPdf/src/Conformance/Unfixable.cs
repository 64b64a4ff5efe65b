namespace Garrarix.Pdf.Conformance;

/// <summary>
/// What a conversion does when it meets something it cannot mend.
/// </summary>
public enum Unfixable
{
    /// <summary>Throw a PdfConformanceException.</summary>
    Throw = 0,

    /// <summary>Finish, and report what could not be mended.</summary>
    Report = 1,

    /// <summary>Finish without a word about it.</summary>
    Proceed = 2
}
