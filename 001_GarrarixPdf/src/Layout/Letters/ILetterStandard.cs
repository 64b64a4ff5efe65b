namespace Garrarix.Pdf.Layout.Letters;

public interface ILetterStandard
{
    string Id { get; }

    string Name { get; }

    /// <summary>
    /// Unless an implementation overrides it, a standard names no country.
    /// </summary>
    string? Country => null;

    PageSize PageSize { get; }

    Margins PageMargins { get; }

    double FirstPageBodyTop { get; }

    LetterZone Letterhead { get; }

    LetterZone AddressWindow { get; }

    LetterZone ReturnAddressLine { get; }

    LetterZone RemarkZone { get; }

    LetterZone RecipientZone { get; }

    LetterZone InformationBlock { get; }

    LetterZone ReferenceLine { get; }

    IReadOnlyList<double> ReferenceLineColumns { get; }

    /// <summary>
    /// WindowOn reads only the first mark's Top. It throws on an empty list for an envelope folded
    /// other than in half or left flat.
    /// </summary>
    IReadOnlyList<LetterMark> FoldMarks { get; }

    LetterMark PunchMark { get; }

    /// <summary>
    /// The envelopes this standard names, and which certify that a sheet of this standard
    /// goes into them in one of the ways the standard describes. A standard whose letter
    /// format has no matching window envelope lists none.
    /// </summary>
    IReadOnlyList<Envelope> Envelopes { get; }

    IReadOnlyList<LetterZone> Zones { get; }
}
