namespace Garrarix.Pdf.Barcodes;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Licensing;

/// <summary>
/// A regulatory <i>unique device identifier</i> (UDI) — the standardized identifier a medical
/// device or a medicinal product carries under regulations such as the European MDR
/// 2017/745 and IVDR 2017/746 and the corresponding FDA rules in the United States
/// (21 CFR 801) — together with the production identifiers that accompany it on the
/// package: lot or batch number, serial number, expiry date and date of manufacture.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="DeviceIdentifier"/> is what identifies the <i>version or model</i> of the
/// device, so it is constant for a whole production run; the production identifiers change
/// from one unit to the next. <see cref="ToGs1"/>, <see cref="ToData"/>,
/// <see cref="ToDataMatrix"/>, <see cref="HumanReadable"/> and <see cref="Validate"/> all
/// take the <see cref="Agency"/> into account: a UDI carried by an IFA PPN is written with
/// data identifiers inside an ISO/IEC 15434 message, a UDI carried by an HIBC identifier is
/// written as an HIBC concatenated code, and only a UDI carried by a GTIN is a GS1 element
/// string. <see cref="ToGs1"/> exists only for a UDI of <see cref="UdiIssuingAgency.Gs1"/>;
/// the rest yield the agency's own notation through <see cref="ToData"/>.
/// </para>
/// <para>
/// The <i>issuing agency</i> is not implied by the shape of
/// <see cref="DeviceIdentifier"/>: an HIBC identifier is told apart from a GS1 one by its
/// initial letter, but a GS1 UDI and an IFA UDI are the same kind of string, and only the
/// standard that issued the identifier says which is meant.
/// </para>
/// <para>
/// Which production identifiers a given device's UDI carries is decided elsewhere, under the
/// device's labelling documentation. This type performs no such check: it assembles, from the
/// components that are supplied, the data that the symbologies themselves require.
/// </para>
/// <para>
/// Build one from its parts with the initializer and check it with <see cref="Validate"/>.
/// </para>
/// </remarks>
public sealed record UdiCode
{
    /// <summary>The agency that issued the device identifier.</summary>
    public required UdiIssuingAgency Agency { get; init; }

    /// <summary>
    /// The identifier of the device itself — a GS1 GTIN of 14 digits, an HIBC labeler code
    /// together with a product number and unit of measure, or an IFA PPN.
    /// </summary>
    /// <remarks>The shape of this identifier is checked by <see cref="Validate"/>, according to
    /// the <see cref="Agency"/>.</remarks>
    public required string DeviceIdentifier { get; init; }

    /// <summary>The lot or batch number, if the package carries one.</summary>
    public string? Lot { get; init; }

    /// <summary>The serial number, if the package carries one.</summary>
    public string? SerialNumber { get; init; }

    /// <summary>The expiry date, if the package carries one.</summary>
    public DateOnly? Expiry { get; init; }

    /// <summary>The date of manufacture, if the package carries one.</summary>
    public DateOnly? ManufactureDate { get; init; }

    /// <summary>
    /// Checks whether this UDI can be represented at all, in the agency's own notation.
    /// </summary>
    /// <returns>
    /// Every problem found — the same ones the methods behind <see cref="ToData"/> would
    /// throw on; empty when the UDI is valid. It is never <c>null</c>.
    /// </returns>
    public IReadOnlyList<ProfileProblem> Validate()
    {
        // All problems are collected rather than stopping at the first, so one call reports
        // everything that Checked would throw on.
        var problems = new List<ProfileProblem>();
        string identifier = DeviceIdentifier;
        bool identifierValid = Agency switch
        {
            UdiIssuingAgency.Gs1 => Gs1Checks.IsKey(identifier, 14),
            UdiIssuingAgency.Hibc => identifier is
            {
                // 6 to 23 is the labeler code (4) plus the product number (1 to 18) plus the unit
                // of measure (1). For example, 4 + 18 + 1 = 23.
                Length: >= 6 and <= 23,
            } && char.IsAsciiLetterUpper(identifier[0])
              && char.IsAsciiDigit(identifier[^1])
              && identifier.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c)),
            UdiIssuingAgency.Ifa => Ppn.IsValid(identifier),
            _ => false,
        };
        if (!identifierValid)
        {
            problems.Add(new ProfileProblem("DeviceIdentifier", Agency switch
            {
                UdiIssuingAgency.Gs1 => $"A GS1 device identifier is a GTIN of 14 digits with a valid check digit, not '{identifier}'.",
                UdiIssuingAgency.Hibc => $"A HIBC device identifier is the labeler code (four characters, a letter first), the product number (1 to 18 capital letters or digits) and the unit of measure (a digit), not '{identifier}'.",
                UdiIssuingAgency.Ifa => $"An IFA device identifier is a PPN with valid check digits, not '{identifier}'.",
                _ => $"Unknown issuing agency {Agency}.",
            }));
        }

        // A UDI with no lot, serial, expiry or manufacture date is reported against "Lot", because
        // there is no other field to name.
        if (Lot is null && SerialNumber is null && Expiry is null && ManufactureDate is null)
        {
            problems.Add(new ProfileProblem("Lot",
                "A UDI needs at least one production identifier: lot, serial number, expiry date or date of manufacture."));
        }

        // HIBC: the date of manufacture goes in a supplemental field, which needs secondary
        // data to stand next to.
        if (Agency == UdiIssuingAgency.Hibc && Lot is null && SerialNumber is null
            && Expiry is null && ManufactureDate is not null)
        {
            // This is only reached when the manufacture date is the sole production identifier.
            // The general check above lets that through, but HIBC cannot place it alone.
            problems.Add(new ProfileProblem("Lot",
                "HIBC secondary data needs a lot, a serial number or an expiry date; the date of manufacture goes in a supplemental field next to them."));
        }

        int maximum = Agency == UdiIssuingAgency.Hibc ? 18 : 20;
        foreach ((string field, string? value) in new[] { ("Lot", Lot), ("SerialNumber", SerialNumber) })
        {
            if (value is null)
            {
                continue;
            }

            if (Agency == UdiIssuingAgency.Hibc)
            {
                // HIBC values have their own length and character rules, so they skip
                // MedicinePack.Field.
                if (value.Length is 0 or > 18
                    || !value.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c)
                                       || c is ' ' or '-' or '.'))
                {
                    problems.Add(new ProfileProblem(field,
                        $"A HIBC value has 1 to 18 capital letters, digits, '-', '.' or spaces, not '{value}'."));
                }

                continue;
            }

            MedicinePack.Field(problems, field, value, maximum);
        }

        return problems;
    }

    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public string ToData()
    {
        // Platform support is checked before the licence, so an unsupported build reports
        // unavailability rather than a licence problem. The same order is used in every public
        // writer.
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }

        License.Require(LicensedFeature.BarcodesPremium);
        return Agency switch
        {
            UdiIssuingAgency.Gs1 => Gs1Data().HumanReadable,
            UdiIssuingAgency.Hibc => ToHibc(),
            _ => ToIfa().ToString(),
        };
    }

    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public Barcode ToDataMatrix(DataMatrixOptions? options = null)
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }

        License.Require(LicensedFeature.BarcodesPremium);
        return Agency switch
        {
            UdiIssuingAgency.Gs1 => Barcode.Gs1DataMatrix(Gs1Data(), options),
            UdiIssuingAgency.Hibc => Barcode.DataMatrix(ToHibc(), options),
            _ => Barcode.DataMatrix(ToIfa(), options),
        };
    }

    /// <summary>
    /// Only a <see cref="DeviceIdentifier"/> of GS1 is a GS1 element string; a UDI carried by
    /// an HIBC identifier or an IFA PPN is not, and calling this on one is rejected rather
    /// than silently representing the GTIN and the production identifiers with the symbology
    /// of another issuing agency.
    /// </summary>
    /// <exception cref="ProfileException">The UDI's <see cref="Agency"/> is not <see cref="UdiIssuingAgency.Gs1"/>.</exception>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public Gs1ElementString ToGs1()
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }

        License.Require(LicensedFeature.BarcodesPremium);
        // This is checked after the licence, so an unlicensed caller gets the licence error
        // whatever the agency.
        if (Agency != UdiIssuingAgency.Gs1)
        {
            throw new ProfileException(new[]
            {
                new ProfileProblem("Agency",
                    $"Only a UDI of GS1 is a GS1 element string, not one of {Agency}; use ToData."),
            });
        }

        return Gs1Data();
    }

    /// <summary>
    /// The same data, written the way it goes on the package rather than the way a scanner
    /// decodes it: the Device Identifier followed by the production identifiers, with the
    /// agency's own marks — a GS1 application identifier such as (01) or (17), an HIBC
    /// supplemental field delimiter, an IFA data identifier such as <c>9N</c>.
    /// </summary>
    [LicensedFeature(LicensedFeature.BarcodesPremium)]
    public string HumanReadable()
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }

        License.Require(LicensedFeature.BarcodesPremium);
        return Agency switch
        {
            UdiIssuingAgency.Gs1 => Gs1Data().HumanReadable,
            UdiIssuingAgency.Hibc => ToHibc(),
            _ => string.Join(" ",
                ToIfa().Formats.SelectMany(f => f.DataElements()).Select(d => d.Item1 + d.Item2)),
        };
    }

    private Gs1ElementString Gs1Data()
    {
        // Each writer validates first and throws ProfileException with every problem. The code
        // below can then rely on the identifier shape, for example the HIBC slicing.
        Checked();
        // Order is (01), (11), (17), (10), (21). The fixed-length GTIN and dates come first, and
        // the variable-length lot and serial follow.
        var elements = new List<Gs1Element> { new("01", DeviceIdentifier) };
        if (ManufactureDate is { } m)
        {
            // yyMMdd gives two digits each for year, month and day, with invariant digits whatever
            // the thread culture.
            elements.Add(new Gs1Element("11", m.ToString("yyMMdd", CultureInfo.InvariantCulture)));
        }

        if (Expiry is { } e)
        {
            elements.Add(new Gs1Element("17", e.ToString("yyMMdd", CultureInfo.InvariantCulture)));
        }

        if (Lot is not null)
        {
            elements.Add(new Gs1Element("10", Lot));
        }

        if (SerialNumber is not null)
        {
            elements.Add(new Gs1Element("21", SerialNumber));
        }

        return Gs1ElementString.Of(elements);
    }

    private string ToHibc()
    {
        Checked();
        string identifier = DeviceIdentifier;
        // Validate guarantees at least 6 characters, a final digit and capitals or digits only.
        // For example, "A123XY9" gives labeler "A123", product "XY" and unit of measure 9.
        string labeler = identifier[..4];
        string product = identifier[4..^1];
        // The last character is an ASCII digit, so subtracting '0' gives 0 to 9.
        int unitOfMeasure = identifier[^1] - '0';
        var supplemental = new List<HibcSupplementalField>();
        // With both a lot and a serial, the lot takes the secondary's main slot and the serial
        // moves to a supplemental field.
        if (Lot is not null && SerialNumber is not null)
        {
            supplemental.Add(HibcSupplementalField.Serial(SerialNumber));
        }

        if (ManufactureDate is { } m)
        {
            supplemental.Add(HibcSupplementalField.Manufactured(m));
        }

        // A serial fills the main slot only when there is no lot, so it is never written twice.
        var secondary = new HibcSecondary(Lot, Lot is null ? SerialNumber : null,
            Expiry, 0, null, HibcDateFormat.YearMonthDay)
        {
            Supplemental = supplemental,
        };
        return Hibc.Concatenated(labeler, product, unitOfMeasure, secondary);
    }

    private Iso15434Message ToIfa()
    {
        Checked();
        // IFA data identifiers are 9N for the PPN, 1T for the lot, D for expiry, 16D for
        // manufacture and S for the serial, in that order.
        var elements = new List<(string Identifier, string Data)> { ("9N", DeviceIdentifier) };
        if (Lot is not null)
        {
            elements.Add(("1T", Lot));
        }

        if (Expiry is { } e)
        {
            elements.Add(("D", e.ToString("yyMMdd", CultureInfo.InvariantCulture)));
        }

        if (ManufactureDate is { } m)
        {
            // Unlike the expiry under D, which uses yyMMdd, the manufacture date under 16D carries
            // a four-digit year.
            elements.Add(("16D", m.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
        }

        if (SerialNumber is not null)
        {
            elements.Add(("S", SerialNumber));
        }

        return Iso15434Message.Of(Iso15434Format.DataIdentifiers(elements.ToArray()));
    }

    private void Checked()
    {
        IReadOnlyList<ProfileProblem> problems = Validate();
        if (problems.Count > 0)
        {
            throw new ProfileException(problems);
        }
    }
}
