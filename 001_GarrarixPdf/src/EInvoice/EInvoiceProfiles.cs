using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Name table of the ZUGFeRD 2.2 / Factur-X 1.0 profiles.
/// </summary>
public static class EInvoiceProfiles
{
    /// <summary>The Peppol Billing process identifier.</summary>
    public const string PeppolBillingProcess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    /// <summary>The Peppol BIS 3.0 customization identifier.</summary>
    public const string PeppolBis3 = "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0";

    /// <summary>The Peppol Self-Billing customization identifier.</summary>
    public const string PeppolSelfBilling = "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:selfbilling:3.0";

    /// <summary>The Peppol Self-Billing process identifier.</summary>
    public const string PeppolSelfBillingProcess = "urn:fdc:peppol.eu:2017:poacc:selfbilling:01:1.0";

    /// <summary>The 2017 edition of the main standard EN 16931-1.</summary>
    public const string En16931 = "urn:cen.eu:en16931:2017";

    /// <summary>The 2026 edition of the main standard, which only the <c>EN 16931</c> profile uses.</summary>
    public const string En16931V2026 = "urn:cen.eu:en16931:2026";

    /// <summary>
    /// Prefix that the Factur-X profile names are appended to. For example, Minimum becomes
    /// "urn:factur-x.eu:1p0:minimum". Basic and Extended place it after the EN 16931 URN and a
    /// "#compliant#" or "#conformant#" marker.
    /// </summary>
    private const string FacturX = "urn:factur-x.eu:1p0:";

    /// <param name="profile">The profile.</param>
    /// <returns>The <c>GuidelineSpecifiedDocumentContextParameter/ID</c> of <paramref name="profile"/>.</returns>
    public static string GuidelineId(EInvoiceProfile profile) => profile switch
    {
        EInvoiceProfile.Minimum => FacturX + "minimum",
        EInvoiceProfile.BasicWL => FacturX + "basicwl",
        EInvoiceProfile.Basic => En16931 + "#compliant#" + FacturX + "basic",
        EInvoiceProfile.EN16931 => En16931,
        EInvoiceProfile.Extended => En16931 + "#conformant#" + FacturX + "extended",
        EInvoiceProfile.XRechnung => En16931 + "#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",
        EInvoiceProfile.Peppol => PeppolBis3,
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Unknown e-invoice profile."),
    };

    /// <param name="profile">The profile.</param>
    /// <param name="edition">The edition of the main standard.</param>
    /// <returns>The guideline of <paramref name="profile"/> in <paramref name="edition"/>.</returns>
    /// <exception cref="ArgumentException">The 2026 edition of EN 16931-1 is written for the
    /// <see cref="EInvoiceProfile.EN16931">EN 16931</see> profile only.</exception>
    public static string GuidelineId(EInvoiceProfile profile, En16931Edition edition)
    {
        // The 2017 identifier is built first, so an unknown profile throws
        // ArgumentOutOfRangeException before the edition is looked at.
        var id = GuidelineId(profile);
        return edition switch
        {
            En16931Edition.V2017 => id,
            En16931Edition.V2026 when profile is EInvoiceProfile.EN16931 => En16931V2026,
            En16931Edition.V2026 => throw new ArgumentException(
                "The 2026 edition of EN 16931-1 is written for the EN 16931 profile only, not for " + ConformanceLevel(profile) + ".",
                nameof(edition)),
            _ => throw new ArgumentOutOfRangeException(nameof(edition), edition, "Unknown edition of EN 16931-1."),
        };
    }

    /// <summary>Returns the edition of the main standard a <c>GuidelineSpecifiedDocumentContextParameter/ID</c> is written in.</summary>
    /// <param name="guidelineId">The profile identifier.</param>
    /// <returns>The edition – <see cref="En16931Edition.V2026"/> exactly when <paramref name="guidelineId"/> names the 2026 edition.</returns>
    public static En16931Edition EditionOf(string? guidelineId) =>
        guidelineId is not null && guidelineId.Trim().AsSpan().StartsWith(En16931V2026, StringComparison.OrdinalIgnoreCase)
            ? En16931Edition.V2026
            : En16931Edition.V2017;

    /// <summary>Identifies the profile from a <c>GuidelineSpecifiedDocumentContextParameter/ID</c> value.</summary>
    /// <param name="guidelineId">The value.</param>
    /// <param name="profile">The result.</param>
    /// <returns><see langword="true"/> when <paramref name="guidelineId"/> names a known profile.</returns>
    public static bool TryParse(string? guidelineId, out EInvoiceProfile profile)
    {
        // Null, empty and blank input all return false, with profile left at Minimum.
        var id = guidelineId?.Trim() ?? string.Empty;
        profile = EInvoiceProfile.Minimum;
        if (id.Length is 0)
        {
            return false;
        }

        // Tested before the EN 16931 prefix check because the XRechnung identifier also starts
        // with "urn:cen.eu:en16931:2017" and would otherwise be read as EN 16931.
        if (id.Contains("xrechnung", StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.XRechnung;
            return true;
        }

        // Both Peppol identifiers start with the EN 16931 URN too, so they must be matched before
        // the prefix check near the end.
        if (id.StartsWith(PeppolBis3, StringComparison.OrdinalIgnoreCase)
            || id.StartsWith(PeppolSelfBilling, StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.Peppol;
            return true;
        }

        // The suffix checks come before the EN 16931 prefix check because the Basic and Extended
        // identifiers begin with that prefix. ":basicwl" does not end in ":basic", so these two
        // tests do not overlap.
        if (id.EndsWith(":minimum", StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.Minimum;
            return true;
        }

        if (id.EndsWith(":basicwl", StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.BasicWL;
            return true;
        }

        if (id.EndsWith(":basic", StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.Basic;
            return true;
        }

        if (id.EndsWith(":extended", StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.Extended;
            return true;
        }

        // The older COMFORT level is read as the EN 16931 profile.
        if (id.StartsWith(En16931, StringComparison.OrdinalIgnoreCase)
            || id.StartsWith(En16931V2026, StringComparison.OrdinalIgnoreCase)
            || id.EndsWith(":comfort", StringComparison.OrdinalIgnoreCase))
        {
            profile = EInvoiceProfile.EN16931;
            return true;
        }

        // An unrecognised identifier returns false, and profile stays Minimum.
        return false;
    }

    /// <param name="profile">The profile.</param>
    /// <returns>The <c>af:Attachment/ad:Filename</c> of the structured invoice.</returns>
    public static string FileName(EInvoiceProfile profile) =>
        AttachmentPresets.EInvoicePreset(profile).DefaultFileName;

    /// <param name="profile">The profile.</param>
    /// <returns>The <c>af:Attachment/ad:AFRelationship</c> of the structured invoice.</returns>
    public static AFRelationship Relationship(EInvoiceProfile profile) =>
        AttachmentPresets.EInvoicePreset(profile).Relationship;

    /// <summary>The conformance level of a profile, in upper case.</summary>
    /// <param name="profile">The profile.</param>
    /// <returns><c>MINIMUM</c>, <c>BASIC WL</c>, <c>BASIC</c>, <c>EN 16931</c>,
    /// <c>EXTENDED</c>, <c>XRECHNUNG</c> or <c>PEPPOL</c>.</returns>
    public static string ConformanceLevel(EInvoiceProfile profile) => profile switch
    {
        EInvoiceProfile.Minimum => "MINIMUM",
        EInvoiceProfile.BasicWL => "BASIC WL",
        EInvoiceProfile.Basic => "BASIC",
        EInvoiceProfile.EN16931 => "EN 16931",
        EInvoiceProfile.Extended => "EXTENDED",
        EInvoiceProfile.XRechnung => "XRECHNUNG",
        EInvoiceProfile.Peppol => "PEPPOL",
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Unknown e-invoice profile."),
    };

    /// <summary>Reads a conformance level written in either case.</summary>
    /// <param name="level">The value.</param>
    /// <param name="profile">The result.</param>
    /// <returns><see langword="true"/> when <paramref name="level"/> is a known level.</returns>
    public static bool TryParseConformanceLevel(string? level, out EInvoiceProfile profile)
    {
        // A null level gives a null switch value and falls to the default case. Upper-casing makes
        // the match case-insensitive.
        switch (level?.Trim().ToUpperInvariant())
        {
            case "MINIMUM":
                profile = EInvoiceProfile.Minimum;
                return true;
            case "BASIC WL":
                profile = EInvoiceProfile.BasicWL;
                return true;
            case "BASIC":
                profile = EInvoiceProfile.Basic;
                return true;
            // COMFORT is accepted as the older name of the EN 16931 level.
            case "COMFORT":
            case "EN 16931":
                profile = EInvoiceProfile.EN16931;
                return true;
            case "EXTENDED":
                profile = EInvoiceProfile.Extended;
                return true;
            case "XRECHNUNG":
                profile = EInvoiceProfile.XRechnung;
                return true;
            case "PEPPOL":
                profile = EInvoiceProfile.Peppol;
                return true;
            default:
                profile = EInvoiceProfile.Minimum;
                return false;
        }
    }

    /// <param name="profile">The profile.</param>
    /// <returns><see langword="true"/> when the profile carries invoice lines
    /// (every profile from Basic upward).</returns>
    public static bool HasLines(EInvoiceProfile profile) => Level(profile) >= 2;

    /// <param name="profile">The profile.</param>
    /// <returns>The conformance level: 0..3 as in the specification, 4 for <b>Extended</b>.</returns>
    internal static int Level(EInvoiceProfile profile) => profile switch
    {
        EInvoiceProfile.Minimum => 0,
        EInvoiceProfile.BasicWL => 1,
        EInvoiceProfile.Basic => 2,
        EInvoiceProfile.Extended => 4,
        _ => 3,
    };
}
