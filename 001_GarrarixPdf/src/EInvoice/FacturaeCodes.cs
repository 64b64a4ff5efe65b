namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Facturae code tables: country codes, languages, units of measure,
/// correction reasons, payment means and tax types.
/// </summary>
internal static class FacturaeCodes
{
    /// <summary>
    /// Correction method descriptions of the corrective block.
    /// </summary>
    public const string FullCorrection = "Rectificación íntegra";
    public const string CorrectionByDifferences = "Rectificación por diferencias";

    /// <summary>
    /// Each five-character record is a two-letter code followed by its three-letter code, as in
    /// "AFAFG". Lookups depend on that stride, so any added entry must keep exactly five
    /// characters.
    /// </summary>
    private const string Countries = "AFAFGALALBDZDZAASASMADANDAOAGOAIAIAAGATGARARGAMARMAWABWAUAUSATAUTAZAZEBSBHSBHBHRBDBGDBBBRBBYBLRBEBELBZBLZBJBENBMBMUBTBTNBOBOLBABIHBWBWABRBRABNBRNBGBGRBFBFABIBDIKHKHMCMCMRCACANCVCPVKYCYMCFCAFTDTCDCLCHLCNCHNCDCODCOCOLKMCOMCGCOGCKCOKCRCRICICIVHRHRVCUCUBCYCYPCZCZEDKDNKDJDJIDMDMADODOMECECUEGEGYSVSLVGQGNQERERIEEESTETETHFKFLKFOFROFJFJIFIFINFRFRAGFGUFPFPYFGAGABGMGMBGEGEOGGGGYDEDEUGHGHAGIGIBGRGRCGLGRLGDGRDGPGLPGUGUMGTGTMGNGINGWGNBGYGUYHTHTIHNHNDHKHKGHUHUNISISLININDIDIDNIMIMNIRIRNIQIRQIEIRLILISRITITAJMJAMJEJEYJPJPNJOJORKZKAZKEKENKIKIRKPPRKKRKORKWKWTKGKGZLALAOLVLVALBLBNLSLSOLRLBRLYLBYLILIELTLTULULUXMOMACMKMKDMGMDGMWMWIMYMYSMVMDVMLMLIMTMLTMHMHLMQMTQMRMRTMUMUSYTMYTMXMEXFMFSMMDMDAMCMCOMEMNEMNMNGMSMSRMAMARMZMOZMMMMRNANAMNRNRUNPNPLNLNLDNCNCLNZNZLNINICNENERNGNGANUNIUNFNFKMPMNPNONOROMOMNPKPAKPWPLWPAPANPGPNGPYPRYPSPSEPEPERPHPHLPNPCNPLPOLPTPRTPRPRIQAQATREREUROROURURUSRWRWAKNKNALCLCAVCVCTWSWSMSMSMRSTSTPSASAUSNSENRSSRBSCSYCSLSLESGSGPSKSVKSISVNSBSLBSOSOMZAZAFESESPLKLKASHSHNPMSPMSDSDNSRSURSJSJMSZSWZSESWECHCHESYSYRTWTWNTJTJKTZTZATHTHATGTGOTKTKLTOTONTTTTOTNTUNTRTURTMTKMTLTLSTCTCATVTUVUGUGAUAUKRAEAREGBGBRUSUSAUYURYUZUZBVUVUTVAVATVEVENVNVNMVGVGBVIVIRWFWLFYEYEMZMZMBZWZWEEHESH";

    /// <summary>
    /// The comparison is ordinal, so only upper-case two-letter codes count as members.
    /// </summary>
    private static readonly HashSet<string> EuMembers = new(StringComparer.Ordinal)
    { "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR",
      "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK" };

    /// <summary>
    /// The comparison is ordinal, so only lower-case codes match, and "EN" is rejected.
    /// </summary>
    private static readonly HashSet<string> Languages = new(StringComparer.Ordinal)
    { "ar", "be", "bg", "ca", "cs", "da", "de", "el", "en", "es", "et", "eu", "fi",
      "fr", "ga", "gl", "hr", "hu", "is", "it", "lv", "lt", "mk", "mt", "nl", "no",
      "pl", "pt", "ro", "ru", "sk", "sl", "sq", "sr", "sv", "tr", "uk" };

    // Facturae unit codes ↔ UN/ECE Recommendation 20. "H87" and "EA" are also
    // read as the Facturae "unit"; "EA" never comes out of the mapping.
    private static readonly (string Unit, string UnEce)[] Units =
    {
        ("01", "C62"), ("02", "HUR"), ("03", "KGM"), ("04", "LTR"), ("06", "BX"),
        ("07", "DS"), ("08", "BA"), ("09", "JY"), ("10", "BG"), ("11", "CO"),
        ("12", "BO"), ("13", "CI"), ("15", "CLT"), ("16", "CMT"), ("17", "BI"),
        ("19", "CS"), ("20", "DJ"), ("21", "GRM"), ("22", "KMT"), ("23", "CA"),
        ("24", "BH"), ("25", "MTR"), ("26", "MMT"), ("28", "PK"), ("30", "RO"),
        ("31", "EN"), ("32", "TB"), ("33", "MTQ"), ("34", "SEC"), ("35", "WTT"),
        ("36", "KWH")
    };

    // Correction reason texts: codes 01-16 first, then 80-85.
    private static readonly string[] ReasonTexts =
    {
        "Número de la factura", "Serie de la factura", "Fecha expedición",
        "Nombre y apellidos/Razón Social-Emisor",
        "Nombre y apellidos/Razón Social-Receptor",
        "Identificación fiscal Emisor/obligado",
        "Identificación fiscal Receptor", "Domicilio Emisor/Obligado",
        "Domicilio Receptor", "Detalle Operación", "Porcentaje impositivo a aplicar",
        "Cuota tributaria a aplicar", "Fecha/Periodo a aplicar", "Clase de factura",
        "Literales legales", "Base imponible", "Cálculo de cuotas repercutidas",
        "Cálculo de cuotas retenidas",
        "Base imponible modificada por devolución de envases / embalajes",
        "Base imponible modificada por descuentos y bonificaciones",
        "Base imponible modificada por resolución firme, judicial o administrativa",
        "Base imponible modificada cuotas repercutidas no satisfechas." +
        " Auto de declaración de concurso"
    };

    /// <summary>Maps an ISO 3166-1 alpha-2 country code to alpha-3.</summary>
    public static string? Alpha3(string alpha2)
    {
        // Null or a code that isn't two characters returns null without scanning the table.
        if (alpha2 is null || alpha2.Length != 2)
            return null;

        // Stepping by five compares only at record starts. A match at any other offset could span
        // the end of one record and the start of the next.
        for (var i = 0; i < Countries.Length; i += 5)
        {
            // The comparison is ordinal over two characters, so it is case-sensitive and
            // lower-case input such as "es" finds nothing.
            if (string.CompareOrdinal(Countries, i, alpha2, 0, 2) == 0)
                return Countries.Substring(i + 2, 3);
        }

        return null;
    }

    /// <summary>
    /// Maps an ISO 3166-1 alpha-3 country code to alpha-2. Unknown values pass
    /// through unchanged.
    /// </summary>
    public static string Alpha2(string alpha3)
    {
        // Starting at offset 2 lines each comparison up with the three-letter half of a record.
        for (var i = 2; i < Countries.Length; i += 5)
        {
            // The length check means only an input of exactly three characters can match.
            if (string.CompareOrdinal(Countries, i, alpha3, 0, 3) == 0 && alpha3.Length == 3)
                return Countries.Substring(i - 2, 2);
        }
        // An unknown code or one of the wrong length comes back unchanged, never null.
        return alpha3;
    }

    public static bool IsEu(string? alpha2)
        => alpha2 is not null && EuMembers.Contains(alpha2);

    public static bool IsLanguage(string? code)
        => code is { Length: 2 } && Languages.Contains(code);

    /// <summary>
    /// Facturae unit code for an UN/ECE one. "H87" and "EA" map to the unit
    /// (01); a code without a match maps to "05".
    /// </summary>
    public static string Unit(string unEce) =>
        unEce is "H87" or "EA"
            ? "01"
            : Units.FirstOrDefault(u => string.Equals(u.UnEce, unEce, StringComparison.OrdinalIgnoreCase)).Unit ?? "05";

    /// <summary>UN/ECE unit code for a Facturae one.</summary>
    public static string UnEce(string unit) =>
        Units.FirstOrDefault(u => u.Unit == unit).UnEce ?? "C62";

    /// <summary>
    /// Reason text of a correction code, or <c>null</c> for a code outside the
    /// 80-85 and 01-16 ranges.
    /// </summary>
    public static string? ReasonText(string code)
    {
        // NumberStyles.None rejects signs and whitespace, and the length check needs a leading
        // zero. So "1", " 1" and "-1" all give null, while "01" resolves. "00" parses to 0 and
        // falls through to null.
        if (code.Length != 2 || !int.TryParse(code, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n))
            return null;

        // Codes 80-85 are stored after the 16 entries for 01-16, so they map to indexes 16-21. For
        // example, "82" gives 82 - 80 + 16 = 18.
        return n switch
        {
            >= 80 and <= 85 => ReasonTexts[n - 80 + 16],
            >= 1 and <= 16 => ReasonTexts[n - 1],
            _ => null
        };
    }

    /// <summary>Facturae PaymentMeans code for a means of payment.</summary>
    public static string PaymentMeans(PaymentMeansCode code) => code switch
    {
        PaymentMeansCode.Cash => "01",
        PaymentMeansCode.DirectDebit or PaymentMeansCode.SepaDirectDebit => "02",
        PaymentMeansCode.CreditTransfer or PaymentMeansCode.PaymentToBankAccount or PaymentMeansCode.SepaCreditTransfer => "04",
        PaymentMeansCode.Cheque => "11",
        PaymentMeansCode.BankCard => "19",
        _ => "13"
    };

    /// <summary>Means of payment for a Facturae code, where one is implied.</summary>
    public static PaymentMeansCode MeansCode(string means) => means switch
    {
        "01" => PaymentMeansCode.Cash,
        "02" => PaymentMeansCode.SepaDirectDebit,
        "04" => PaymentMeansCode.SepaCreditTransfer,
        "11" or "16" => PaymentMeansCode.Cheque,
        "19" => PaymentMeansCode.BankCard,
        _ => PaymentMeansCode.NotDefined
    };

    /// <summary>
    /// Facturae TaxType for a VAT category: IGIC (Canary Islands) is 03, IPSI
    /// (Ceuta and Melilla) 02, the rest 01.
    /// </summary>
    public static string TaxType(VatCategoryCode category) => category switch
    {
        VatCategoryCode.CanaryIslands => "03",
        VatCategoryCode.CeutaMelilla => "02",
        _ => "01"
    };
}
