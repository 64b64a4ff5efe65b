namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The tobacco implementing act's ID issuer layouts: the <i>UCPC</i> (the Common
/// Implementation per Product Category) publishes, per product type, the order of the
/// elements and the length and characters each takes - the regulation itself only asks
/// that the order adopted is transparent. Which layout a given issuer follows is not the
/// regulation's to set, so <see cref="TobaccoCode"/> takes it as a value
/// (<see cref="TobaccoCode.Scheme"/>): the two in use are <see cref="TobaccoIdScheme.Plain"/>
/// and <see cref="TobaccoIdScheme.Gs1"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Plain:</b> the ID issuer code, the serial number, at unit level the product code,
/// then the time stamp, one after the other.
/// </para>
/// <para>
/// <b>GS1:</b> no issuer code; at unit level the product code as a GTIN (AI 01), the serial
/// number (AI 21) and the time stamp (AI 8008); at aggregated level the serial number as an
/// SSCC (AI 00) alone.
/// </para>
/// </remarks>
public abstract class TobaccoIdScheme
{
    /// <summary>The issuer code, the serial number, the product code at unit level and the time stamp, in that order.</summary>
    public static TobaccoIdScheme Plain { get; } = new PlainScheme();

    /// <summary>The GS1 layout: no issuer code, the product code as a GTIN, the serial number as an SSCC or a serial number.</summary>
    public static TobaccoIdScheme Gs1 { get; } = new Gs1Scheme();

    /// <summary>The scheme's name, for readers and error messages.</summary>
    public abstract string Name { get; }

    /// <summary>
    /// Checks the identifier's fields, adding a problem for each rule it breaks in this
    /// scheme.
    /// </summary>
    public abstract void Check(TobaccoCode code, ICollection<ProfileProblem> problems);

    /// <summary>The identifier in the UCPC's human readable notation.</summary>
    public abstract string HumanReadable(TobaccoCode code);

    /// <summary>The identifier, encoded in the named data carrier.</summary>
    public abstract Barcode Encode(TobaccoCode code, TobaccoDataCarrier carrier);

    /// <inheritdoc />
    public override string ToString() => Name;

    /// <summary>
    /// A field of an identifier: one to <paramref name="maxLength"/> capital letters or
    /// digits.
    /// </summary>
    protected static void Alphanumeric(ICollection<ProfileProblem> problems, string field, string? value, int maxLength)
    {
        // A null or empty value is reported as a problem, not thrown. Only the collection itself
        // must be given.
        ArgumentNullException.ThrowIfNull(problems);
        // Lower-case letters fail, so identifiers must be passed already in capitals.
        if (value is null || value.Length == 0 || value.Length > maxLength
            || !value.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c)))
            problems.Add(new ProfileProblem(field, $"The value has 1 to {maxLength} capital letters or digits, not '{value}'."));
    }

    private sealed class PlainScheme : TobaccoIdScheme
    {
        public override string Name => "Plain";

        public override void Check(TobaccoCode code, ICollection<ProfileProblem> problems)
        {
            // Each field is held to 50 characters even at aggregated level. The total length check
            // below is what tells the levels apart.
            Alphanumeric(problems, nameof(TobaccoCode.IdIssuerCode), code.IdIssuerCode, TobaccoCode.MaxUnitLength);
            Alphanumeric(problems, nameof(TobaccoCode.SerialNumber), code.SerialNumber, TobaccoCode.MaxUnitLength);
            // At aggregated level the product code is not checked here, because
            // TobaccoCode.Validate already reports one that is present.
            if (code.Level == TobaccoPackagingLevel.Unit) Alphanumeric(problems, nameof(TobaccoCode.ProductCode), code.ProductCode, TobaccoCode.MaxUnitLength);

            // The whole identifier, time stamp included: at most 50 characters at unit
            // level and 100 at aggregated level.
            int max = code.Level == TobaccoPackagingLevel.Unit ? TobaccoCode.MaxUnitLength : TobaccoCode.MaxAggregatedLength;
            // Runs only when no problem has been found, including those TobaccoCode added, so null
            // fields never give a misleading length. An issuer code of 10, a serial of 20, a
            // product code of 14 and an 8-character time stamp make 52, over 50 at unit level.
            if (problems.Count == 0 && HumanReadable(code).Length > max)
                problems.Add(new ProfileProblem(nameof(TobaccoCode.SerialNumber),
                    $"The identifier has {HumanReadable(code).Length} characters with the time stamp; at {(code.Level == TobaccoPackagingLevel.Unit ? "unit" : "aggregated")} level it has at most {max}."));
        }

        /// <summary>
        /// The fields are joined with no separators, and a null product code adds nothing.
        /// </summary>
        public override string HumanReadable(TobaccoCode code) =>
            code.IdIssuerCode + code.SerialNumber +
            (code.Level == TobaccoPackagingLevel.Unit ? code.ProductCode : null) +
            code.TimeStampText;

        public override Barcode Encode(TobaccoCode code, TobaccoDataCarrier carrier)
        {
            string human = HumanReadable(code);
            // The last arm is Code128, which TobaccoCode.ToBarcode reaches only at aggregated
            // level.
            return carrier switch
            {
                TobaccoDataCarrier.DataMatrix => Barcode.DataMatrix(human),
                TobaccoDataCarrier.QrCode => Barcode.QrCode(human, QrErrorCorrection.High),
                TobaccoDataCarrier.DotCode => Barcode.DotCode(human),
                _ => Barcode.Code128(human),
            };
        }
    }

    private sealed class Gs1Scheme : TobaccoIdScheme
    {
        public override string Name => "GS1";

        public override void Check(TobaccoCode code, ICollection<ProfileProblem> problems)
        {
            // Returns early, so at aggregated level neither the product code nor the time stamp is
            // checked or encoded.
            if (code.Level == TobaccoPackagingLevel.Aggregated)
            {
                // At aggregated level the identifier is the SSCC alone.
                if (!Gs1Checks.IsKey(code.SerialNumber, 18))
                    problems.Add(new ProfileProblem(nameof(TobaccoCode.SerialNumber),
                        $"At aggregated level the GS1 identifier is an SSCC of 18 digits with a valid check digit, not '{code.SerialNumber}'."));
                return;
            }
            if (!Gs1Checks.IsKey(code.ProductCode, 14))
                problems.Add(new ProfileProblem(nameof(TobaccoCode.ProductCode), $"The GS1 product code is a GTIN of 14 digits with a valid check digit, not '{code.ProductCode}'."));
            // The serial number follows MedicinePack.Field's rules with at most 20 characters, the
            // length AI 21 takes. Its problems are added after the GTIN's.
            var serial = new List<ProfileProblem>();
            MedicinePack.Field(serial, nameof(TobaccoCode.SerialNumber), code.SerialNumber, 20);
            foreach (var problem in serial) problems.Add(problem);
        }

        public override string HumanReadable(TobaccoCode code) => Data(code).HumanReadable;

        public override Barcode Encode(TobaccoCode code, TobaccoDataCarrier carrier)
        {
            var data = Data(code);
            return carrier switch
            {
                TobaccoDataCarrier.DataMatrix => Barcode.Gs1DataMatrix(data),
                TobaccoDataCarrier.QrCode => Barcode.Gs1QrCode(data, QrErrorCorrection.High),
                TobaccoDataCarrier.DotCode => Barcode.Gs1DotCode(data),
                _ => Barcode.Gs1128(data),
            };
        }

        /// <summary>
        /// The null-forgiving ProductCode is reached only after Check has required a valid GTIN at
        /// unit level.
        /// </summary>
        private static Gs1ElementString Data(TobaccoCode code) => code.Level == TobaccoPackagingLevel.Aggregated
            ? Gs1ElementString.Of(("00", code.SerialNumber))
            : Gs1ElementString.Of(
                ("01", code.ProductCode!),
                ("21", code.SerialNumber),
                ("8008", code.TimeStampText));
    }
}
