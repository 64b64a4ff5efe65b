using System.Formats.Asn1;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// What the data of a licence names, as it was issued.
/// </summary>
internal sealed class LicenseData
{
    /// <summary>The only version this release reads.</summary>
    public const int Version = 1;

    /// <summary>The Essentials edition name.</summary>
    public const string EssentialsEdition = "Essentials";

    /// <summary>The Professional edition name.</summary>
    public const string ProfessionalEdition = "Professional";

    /// <summary>The Enterprise edition name.</summary>
    public const string EnterpriseEdition = "Enterprise";

    /// <summary>The OEM edition name.</summary>
    public const string OemEdition = "OEM";

    /// <summary>The OEM Start edition name.</summary>
    public const string OemStartEdition = "OEM Start";

    /// <summary>The All Products edition name.</summary>
    public const string AllProductsEdition = "All Products";

    /// <summary>The context-specific tag of the OEM tier field.</summary>
    public const int OemTierTag = 6;

    /// <summary>The context-specific tag under which an archival licence names its escrow.</summary>
    public const int EscrowTag = 7;

    /// <summary>The context-specific tag of the retired watermark field.</summary>
    public const int RetiredWatermarkTag = 8;

    /// <summary>The first field tag that has no meaning yet.</summary>
    public const int FirstUnassignedTag = 9;

    /// <summary>How the licence was sold.</summary>
    public required LicenseKind Kind { get; init; }

    /// <summary>Updates until this day, as issued.</summary>
    public required DateOnly UpdatesUntil { get; init; }

    /// <summary>The features the edition unlocks.</summary>
    public required ulong Features { get; init; }

    /// <summary>The edition as the licence names it; null when it names none.</summary>
    public string? Edition { get; init; }

    /// <summary>The project an open-source licence names; null otherwise.</summary>
    public LicenseProject? Project { get; init; }

    /// <summary>The application the licence is for; null when it names none.</summary>
    public string? AppId { get; init; }

    /// <summary>The release lines in which the licence is good; null when it names none.</summary>
    public IReadOnlyList<ReleaseDelivery>? Deliveries { get; init; }

    /// <summary>The application identities under the licence; null when it names none.</summary>
    public IReadOnlyList<AppIdentity>? AppIdentities { get; init; }

    /// <summary>The preview entitlements the licence grants; null when it grants none.</summary>
    public IReadOnlyList<PreviewEntitlement>? Preview { get; init; }

    /// <summary>
    /// Refuses a licence whose data does not parse or names something this producer
    /// cannot have issued.
    /// </summary>
    public static LicenseData Read(ReadOnlyMemory<byte> value)
    {
        // Every length in the outer form is checked before anything is read; nothing in it
        // is allowed to promise more data than the file holds.
        AsnReader outer = new(value, AsnEncodingRules.DER);
        // The data must be one sequence and nothing else. Bytes after it are refused, so a valid
        // licence cannot carry trailing data.
        AsnReader reader = outer.ReadSequence();
        outer.ThrowIfNotEmpty();

        // Any version other than 1 is refused, and so is an integer too large for an int.
        if (!reader.TryReadInt32(out int version) || version != Version)
            throw new AsnContentException($"The licence data has version {version}; this release reads version {Version}.");

        // The enumerated value is read as raw bytes. A kind that needs more than one content byte,
        // or one byte outside 0 to 5, maps to None and is refused below. None is never a kind a
        // licence can carry.
        ReadOnlySpan<byte> kind = reader.ReadEnumeratedBytes().Span;
        LicenseKind licenseKind = kind.Length == 1
            ? kind[0] switch
            {
                0 => LicenseKind.Commercial,
                1 => LicenseKind.Trial,
                2 => LicenseKind.Developer,
                3 => LicenseKind.OpenSource,
                4 => LicenseKind.SmallCompany,
                5 => LicenseKind.Research,
                _ => LicenseKind.None
            }
            : LicenseKind.None;
        if (licenseKind == LicenseKind.None)
            throw new AsnContentException("The licence has a kind this release does not know.");

        // The time of day is dropped, and the licence keeps only the UTC date of the timestamp.
        DateTimeOffset updatesUntil = reader.ReadGeneralizedTime();
        DateOnly day = DateOnly.FromDateTime(updatesUntil.UtcDateTime);

        AsnReader featuresReader = reader.ReadSequence();
        ulong features = 0;
        // A name this release does not know unlocks nothing, so it is not refused. A name listed
        // twice sets the same bit again, and an empty list gives 0.
        while (featuresReader.HasData)
        {
            string unlocked = featuresReader.ReadCharacterString(UniversalTagNumber.UTF8String);
            features |= LicensedFeatures.Unlocks(unlocked);
        }

        string? edition = ReadOptionalString(reader, tagNumber: 0);

        LicenseProject? project = null;
        // The project is a constructed [1] holding exactly three UTF8 strings. Fewer make a read
        // throw, and more are refused by ThrowIfNotEmpty.
        var projectTag = new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true);
        if (reader.HasData && reader.PeekTag().HasSameClassAndValue(projectTag))
        {
            AsnReader projectReader = reader.ReadSequence(projectTag);
            project = new LicenseProject(
                projectReader.ReadCharacterString(UniversalTagNumber.UTF8String),
                projectReader.ReadCharacterString(UniversalTagNumber.UTF8String),
                projectReader.ReadCharacterString(UniversalTagNumber.UTF8String));
            projectReader.ThrowIfNotEmpty();
        }

        // These reads must stay in tag order 0 to 5. Each one only peeks at the next tag. A known
        // field that comes out of order, or comes twice, is left unread and is then refused by
        // SkipExtensions because its tag is below 6.
        string? appId = ReadOptionalString(reader, tagNumber: 2);
        var deliveries = ReadDeliveries(reader);
        var appIdentities = ReadAppIdentities(reader);
        var preview = ReadPreview(reader);

        // Fields from a later release may follow; they are skipped in tag order, and
        // anything else is refused.
        SkipExtensions(reader, firstTagNumber: OemTierTag);

        if (licenseKind == LicenseKind.OpenSource && project is null)
            throw new AsnContentException("An open-source licence must name its project.");
        // Only the pdf part of the edition counts here. "pdf:OEM; barcodes:Essentials" needs an
        // app id, but "barcodes:OEM" alone does not.
        if (IsOem(EditionOf(edition, "pdf")) && appId is null)
            throw new AsnContentException("An OEM licence must name its app id.");
        // "  x" and "x " are refused, and so is a string of white space only.
        if (appId is not null &&
            (string.IsNullOrWhiteSpace(appId) || appId.Trim().Length != appId.Length))
            throw new AsnContentException("The app id of a licence must not be empty or start or end with white space.");

        return new LicenseData
        {
            Kind = licenseKind,
            UpdatesUntil = day,
            Features = features,
            Edition = edition,
            Project = project,
            AppId = appId,
            Deliveries = deliveries,
            AppIdentities = appIdentities,
            Preview = preview
        };
    }

    /// <summary>Whether the edition is one of the OEM editions.</summary>
    public static bool IsOem(string? edition) =>
        string.Equals(edition, OemEdition, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(edition, OemStartEdition, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The part of an edition that belongs to the product <paramref name="product"/> — the
    /// whole edition when it is given alone.
    /// </summary>
    public static string? EditionOf(string? edition, string product)
    {
        if (edition is null)
            return null;

        // Entries are split on ',' or ';', then trimmed, and empty entries are dropped. The first
        // entry that matches wins. For "Professional; barcodes:Essentials", pdf gets
        // "Professional", barcodes gets "Essentials" and any other product gets null.
        var parts = edition.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            // "All Products" answers for every product, even when a later entry names that
            // product.
            if (string.Equals(part, AllProductsEdition, StringComparison.OrdinalIgnoreCase))
                return part;

            int colon = part.IndexOf(':', StringComparison.Ordinal);
            // An entry without a colon belongs to pdf.
            var owner = colon >= 0 ? part[..colon].Trim() : "pdf";
            if (!string.Equals(owner, product, StringComparison.OrdinalIgnoreCase))
                continue;

            return colon >= 0 ? part[(colon + 1)..].Trim() : part;
        }

        return null;
    }

    /// <summary>
    /// Elements this release does not know must come after every element it does, in order,
    /// and be context-specific. Refusing anything else also refuses trailing data after a
    /// known element, and two elements under the same tag.
    /// </summary>
    private static void SkipExtensions(AsnReader reader, int firstTagNumber)
    {
        int expected = firstTagNumber;
        while (reader.HasData)
        {
            Asn1Tag tag = reader.PeekTag();
            // Each skipped tag must be context-specific and above the one before it. From 6, the
            // order [6],[9] passes. [9],[6] is refused, and so is [6],[6]. Tags from 6 up are
            // skipped unread here, including those named by the constants above.
            if (tag.TagClass != TagClass.ContextSpecific || tag.TagValue < expected)
                throw new AsnContentException("The licence data has a field this release cannot read.");

            expected = tag.TagValue + 1;
            // The whole element is skipped, constructed content included, without looking inside
            // it.
            _ = reader.ReadEncodedValue();
        }
    }

    public static IReadOnlyList<string> KnownEditions { get; } = ["Essentials", "Professional", "Enterprise", OemEdition, OemStartEdition, AllProductsEdition];

    private static List<ReleaseDelivery>? ReadDeliveries(AsnReader reader)
    {
        var tag = new Asn1Tag(TagClass.ContextSpecific, 3, isConstructed: true);
        if (!reader.HasData || !reader.PeekTag().HasSameClassAndValue(tag))
            return null;

        AsnReader lines = reader.ReadSequence(tag);
        List<ReleaseDelivery> result = [];
        while (lines.HasData)
        {
            // The count is checked before adding, so the 257th line is refused.
            if (result.Count == 256)
                throw new AsnContentException($"A licence lists at most {256} delivered release lines.");

            AsnReader line = lines.ReadSequence();
            string text = line.ReadCharacterString(UniversalTagNumber.UTF8String);
            // Suffixes with '-' or '+' are refused before parsing. The parse must give a value
            // whose third part is null.
            if (text.Contains('-', StringComparison.Ordinal) || text.Contains('+', StringComparison.Ordinal) ||
                ReleaseDelivery.ParseVersion(text) is not (var major, var minor, null))
                throw new AsnContentException($"The delivered release line '{text}' is not a line such as 2.1.");
            // Two entries that parse to the same major and minor are refused.
            if (result.Exists(d => d.Major == major && d.Minor == minor))
                throw new AsnContentException($"The delivered release line {text} is listed twice.");

            // A line's fields come in this order: text, patch list, optional [0] flag, then
            // extensions from tag 1. The patch list is taken as a sub-reader here and read below.
            AsnReader patches = line.ReadSequence();
            bool everyPatch = ReadAllPatches(line, text);
            SkipExtensions(line, firstTagNumber: 1);

            // The set keeps patches in ascending order, whatever their order in the data. The
            // 1025th distinct patch is refused.
            SortedSet<int> set = [];
            while (patches.HasData)
            {
                if (!patches.TryReadInt32(out int patch) || patch < 0)
                    throw new AsnContentException($"A patch number of the delivered release line {text} is not a number from 0 up.");
                if (!set.Add(patch) || set.Count > 1024)
                    throw new AsnContentException($"The delivered release line {text} lists a patch twice or too many patches.");
            }
            // An empty patch list is refused even when the every-patch flag is set.
            if (set.Count == 0)
                throw new AsnContentException($"The delivered release line {text} lists no patch.");

            result.Add(new ReleaseDelivery(major, minor, [.. set], everyPatch));
        }

        // A list that is present but empty is refused. Deliveries is either null or has at least
        // one line, and the same holds for application identities and preview.
        if (result.Count == 0)
            throw new AsnContentException("The list of delivered release lines is empty.");
        // Lines are sorted by major, then minor, compared as numbers. For example, 3.0, 2.10 and
        // 2.2 become 2.2, 2.10 and 3.0.
        result.Sort((a, b) => a.Major == b.Major ? a.Minor.CompareTo(b.Minor) : a.Major.CompareTo(b.Major));
        return result;
    }

    private static List<AppIdentity>? ReadAppIdentities(AsnReader reader)
    {
        var tag = new Asn1Tag(TagClass.ContextSpecific, 4, isConstructed: true);
        if (!reader.HasData || !reader.PeekTag().HasSameClassAndValue(tag))
            return null;

        AsnReader identities = reader.ReadSequence(tag);
        List<AppIdentity> result = [];
        while (identities.HasData)
        {
            // At most 16 identities; the 17th is refused.
            if (result.Count == 16)
                throw new AsnContentException($"A licence names at most {16} application identities.");

            AsnReader entry = identities.ReadSequence();
            string path = entry.ReadCharacterString(UniversalTagNumber.UTF8String);
            string hash = entry.ReadCharacterString(UniversalTagNumber.UTF8String);
            // An entry may hold more fields after path and hash, but only context-specific ones in
            // tag order from [0].
            SkipExtensions(entry, firstTagNumber: 0);
            // The path must be non-empty and not padded, and has no length limit here. The hash
            // must be non-empty, not padded and at most 1024 characters.
            if (path.Length == 0 || path.Trim().Length != path.Length ||
                string.IsNullOrWhiteSpace(hash) || hash.Trim().Length != hash.Length || hash.Length > 1024)
                throw new AsnContentException("An application identity of the licence is empty, too long, or starts or ends with white space.");

            result.Add(new AppIdentity(path, hash));
        }
        if (result.Count == 0)
            throw new AsnContentException("The list of application identities is empty.");

        return result;
    }

    private static List<PreviewEntitlement>? ReadPreview(AsnReader reader)
    {
        var tag = new Asn1Tag(TagClass.ContextSpecific, 5, isConstructed: true);
        if (!reader.HasData || !reader.PeekTag().HasSameClassAndValue(tag))
            return null;

        AsnReader entries = reader.ReadSequence(tag);
        List<PreviewEntitlement> result = [];
        while (entries.HasData)
        {
            if (result.Count == 16)
                throw new AsnContentException($"A licence names at most {16} preview entitlements.");

            AsnReader entry = entries.ReadSequence();
            string kind = entry.ReadCharacterString(UniversalTagNumber.UTF8String);
            string value = entry.ReadCharacterString(UniversalTagNumber.UTF8String);
            SkipExtensions(entry, firstTagNumber: 0);
            if (!ReleaseInfo.IsPreviewName(kind) || !ReleaseInfo.IsPreviewName(value))
                throw new AsnContentException("A preview entitlement of the licence has a kind or a value that is not a name of 1 to 64 letters, digits and . _ -.");

            var entitlement = new PreviewEntitlement(kind, value);
            // Contains uses the entitlement's own equality, so a kind and value pair that repeats
            // is refused.
            if (result.Contains(entitlement))
                throw new AsnContentException($"The licence names the preview entitlement {kind} {value} twice.");
            result.Add(entitlement);
        }
        if (result.Count == 0)
            throw new AsnContentException("The list of preview entitlements is empty.");

        return result;
    }

    private static bool ReadAllPatches(AsnReader fields, string line)
    {
        var tag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false);
        // A missing flag means the line does not cover every patch. An encoded false is refused,
        // so leaving the flag out is the only way to say no.
        if (!fields.HasData || !fields.PeekTag().HasSameClassAndValue(tag))
            return false;

        // Only a primitive true is accepted.
        if (fields.PeekTag().IsConstructed || !fields.ReadBoolean(tag))
            throw new AsnContentException($"The delivered release line {line} has a wrong \"every patch\" flag.");

        return true;
    }

    private static string? ReadOptionalString(AsnReader reader, int tagNumber)
    {
        // A [n] of another class or number leaves the reader where it was and gives null.
        var tag = new Asn1Tag(TagClass.ContextSpecific, tagNumber, isConstructed: false);
        return !reader.HasData || !reader.PeekTag().HasSameClassAndValue(tag)
            ? null
            : reader.ReadCharacterString(UniversalTagNumber.UTF8String, tag);
    }
}
