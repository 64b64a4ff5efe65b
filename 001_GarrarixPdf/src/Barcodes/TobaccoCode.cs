using System.Globalization;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The tobacco traceability identifier at unit or aggregated level. <see cref="Allows"/>
/// names the data carriers that can take it. The elements follow the layout of the
/// identifier's <see cref="Scheme"/>; the default puts the time stamp last.
///
/// The marking <see cref="Marking"/>, "EU TTT" then, is printed around the symbol, not in
/// its data.
/// </summary>
/// <remarks>
/// <para>
/// The layout is the issuer's: the <i>UCPC</i> (the Common Implementation per Product
/// Category) publishes it per product type, and the regulation itself only asks that the
/// order adopted is transparent. An aggregated level identifier takes no product code.
/// </para>
/// </remarks>
public sealed record TobaccoCode
{
    /// <summary>The longest an identifier at unit level may grow: 50 characters.</summary>
    public const int MaxUnitLength = 50;
    /// <summary>The longest an identifier at aggregated level may grow: 100 characters.</summary>
    public const int MaxAggregatedLength = 100;
    /// <summary>The marking on a tobacco product's packaging: "EU TTT".</summary>
    public const string Marking = "EU TTT";
    /// <summary>The lowest print grade the symbol is to meet.</summary>
    public const double MinimumGrade = 3.5;

    /// <summary>The level of packaging this identifier is allocated to.</summary>
    public required TobaccoPackagingLevel Level { get; init; }

    /// <summary>
    /// The layout this identifier follows; <see cref="TobaccoIdScheme.Plain"/> unless
    /// another is given.
    /// </summary>
    public TobaccoIdScheme Scheme { get; init; } = TobaccoIdScheme.Plain;

    /// <summary>
    /// The issuer's identification code: a value allocated by the competent authority of
    /// the Member State, originally at the Union register of economic operators, and now at
    /// the unique identification service desk of the European Commission.
    /// </summary>
    public string? IdIssuerCode { get; init; }

    /// <summary>The serial number.</summary>
    public required string SerialNumber { get; init; }

    /// <summary>The product code; a unit level identifier has one, an aggregated level does not.</summary>
    public string? ProductCode { get; init; }

    /// <summary>
    /// The time stamp of when the identifier was allocated: an instant in universal time.
    /// It goes out as a calendar date and hour - <see cref="TimeStampText"/> - so the
    /// instant is meant to be on the hour.
    /// </summary>
    public required DateTime TimeStamp { get; init; }

    /// <summary>The time stamp as the identifier carries it, "yyMMddHH".</summary>
    public string TimeStampText => TimeStamp.ToString("yyMMddHH", CultureInfo.InvariantCulture);

    /// <summary>True when the data carrier takes this identifier.</summary>
    public bool Allows(TobaccoDataCarrier carrier) => carrier switch
    {
        TobaccoDataCarrier.DataMatrix or TobaccoDataCarrier.QrCode or TobaccoDataCarrier.DotCode => true,
        TobaccoDataCarrier.Code128 => Level == TobaccoPackagingLevel.Aggregated,
        _ => false,
    };

    /// <summary>
    /// Every problem with the identifier; an empty list when it can be allocated. The
    /// rules are the lengths, the characters the scheme can carry, the check digits a GS1
    /// key ends in, and - at unit level - the product code.
    /// </summary>
    public IReadOnlyList<ProfileProblem> Validate()
    {
        var problems = new List<ProfileProblem>();
        // Scheme can still be set to null through its initializer. It is caught here because every
        // later check and both encoders call into it.
        if (Scheme is null)
            problems.Add(new ProfileProblem(nameof(Scheme), "The code needs the layout of its ID issuer."));
        else
        {
            // Only a local time is refused. A DateTime of kind Unspecified passes, and
            // TimeStampText formats it as given, with no conversion.
            if (TimeStamp.Kind == DateTimeKind.Local)
                problems.Add(new ProfileProblem(nameof(TimeStamp), "The time stamp is in UTC; give a DateTime of kind Utc, not a local time."));
            // Both schemes leave the product code out at aggregated level, so without this problem
            // one given there would be dropped without a word.
            if (Level == TobaccoPackagingLevel.Aggregated && ProductCode is not null)
                problems.Add(new ProfileProblem(nameof(ProductCode), "An aggregated level identifier has no product code."));
            // The scheme's checks come last. The plain scheme measures the whole identifier only
            // when no problem has been added yet, including the two above.
            Scheme.Check(this, problems);
        }
        return problems;
    }

    /// <summary>The identifier as text, in its scheme's human readable notation.</summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public string HumanReadable()
    {
        // Platform support and then the licence are checked before any validation. An unlicensed
        // call therefore fails the same way whatever the fields hold.
        if (!PremiumBarcodesFeature.IsSupported) throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(LicensedFeature.BarcodesPremium);
        Checked();
        return Scheme.HumanReadable(this);
    }

    /// <summary>The identifier as a barcode in the given data carrier.</summary>
    /// <param name="carrier">
    /// The data carrier; <see cref="TobaccoDataCarrier.Code128"/> only for an aggregated
    /// level identifier.
    /// </param>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public Barcode ToBarcode(TobaccoDataCarrier carrier)
    {
        if (!PremiumBarcodesFeature.IsSupported) throw PremiumBarcodesFeature.Unavailable();
        Licensing.License.Require(LicensedFeature.BarcodesPremium);
        // The carrier is checked before the fields, so a Code128 request at unit level is reported
        // on its own even when the fields are also invalid.
        if (!Allows(carrier))
            throw new ProfileException([new ProfileProblem("Carrier", "A unit packet takes a DataMatrix, a QR code or a DotCode symbol, not " + carrier + ".")]);
        Checked();
        return Scheme.Encode(this, carrier);
    }

    /// <summary>
    /// Throws with every problem at once. The scheme's encoders rely on this having passed; the GS1
    /// scheme reads ProductCode with a null-forgiving operator at unit level.
    /// </summary>
    private void Checked()
    {
        var problems = Validate();
        if (problems.Count > 0) throw new ProfileException(problems);
    }
}
