namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// The CMaps and CID-to-Unicode tables an application supplies itself when it turns the embedded data
/// off with the <c>Garrarix.Pdf.PredefinedCMaps</c> and <c>Garrarix.Pdf.CidToUnicode</c> switches.
/// </summary>
internal sealed class LegacyCodeTables
{
    private LegacyCodeTables(PredefinedCMaps? cMaps, CidToUnicode? collections)
    {
        CMaps = cMaps;
        Collections = collections;
    }

    /// <summary>The tables loaded, or null when none were.</summary>
    public static LegacyCodeTables? Loaded { get; private set; }

    /// <summary>The predefined CMaps, when they were loaded.</summary>
    public PredefinedCMaps? CMaps { get; }

    /// <summary>The CID-to-Unicode tables, when they were loaded.</summary>
    public CidToUnicode? Collections { get; }

    /// <summary>
    /// Loads the tables from data in the formats of <see cref="PredefinedCMaps.Parse"/> and
    /// <see cref="CidToUnicode.Parse(ReadOnlySpan{byte})"/>; either may be left out.
    /// </summary>
    public static LegacyCodeTables Load(byte[]? cMaps, byte[]? collections) =>
        Loaded = new LegacyCodeTables(
            cMaps is null ? null : PredefinedCMaps.Parse(cMaps),
            collections is null ? null : CidToUnicode.Parse(collections));
}
