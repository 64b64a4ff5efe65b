using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The e-invoice profiles this library knows, read from and written to a profile JSON document.
/// </summary>
/// <remarks>
/// <para>
/// A profile describes one form of the e-invoice: the identifier it is labelled with, the
/// specification identifiers (BT-24) it answers to, the syntaxes it is written in, whether its PDF
/// form carries an attachment with a given file name and relationship, the schema sets, rule packs
/// and code-list overlays it is checked with, and its key dates.
/// </para>
/// <para>
/// The shipped profiles are embedded in this build as a JSON resource; a caller extends or replaces
/// them with <see cref="With(IEnumerable{EInvoiceProfileDefinition})"/> or
/// <see cref="WithJson(ReadOnlySpan{byte})"/>.
/// </para>
/// </remarks>
public sealed class EInvoiceProfileRegistry
{
    /// <summary>The format of the profile JSON this build reads and writes. A document of any other format is refused.</summary>
    public const int FormatVersion = 1;

    /// <summary>The name of the embedded resource the shipped profiles are read from.</summary>
    internal const string ResourceName = "Garrarix.Pdf.EInvoice.Profiles.einvoice-profiles.json";

    /// <summary>
    /// The shipped list is loaded once, on first use of Default, and every thread waits for that
    /// one load. If the load throws, Lazy keeps the exception and every later use of Default throws
    /// it again.
    /// </summary>
    private static readonly Lazy<EInvoiceProfileRegistry> Shipped = new(LoadShipped, LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly Dictionary<string, EInvoiceProfileDefinition> _byId;

    private EInvoiceProfileRegistry(IReadOnlyList<EInvoiceProfileDefinition> profiles)
    {
        Profiles = profiles;
        // Check only lets in lower-case identifiers, so the case-insensitive comparer matters only
        // for lookups, where "EN16931" still finds "en16931".
        _byId = new Dictionary<string, EInvoiceProfileDefinition>(profiles.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
            _byId[profile.Id] = profile;
    }

    /// <summary>The profiles this build ships — the contents of the embedded profile JSON.</summary>
    public static EInvoiceProfileRegistry Default => Shipped.Value;

    /// <summary>The profiles this registry knows, in the order they are written to JSON.</summary>
    public IReadOnlyList<EInvoiceProfileDefinition> Profiles { get; }

    /// <summary>The identifier a profile is labelled with, as 'minimum', 'basic-wl', 'basic', 'en16931', 'extended', 'xrechnung' or 'peppol'.</summary>
    public static string IdOf(EInvoiceProfile profile) => profile switch
    {
        EInvoiceProfile.Minimum => "minimum",
        EInvoiceProfile.BasicWL => "basic-wl",
        EInvoiceProfile.Basic => "basic",
        EInvoiceProfile.EN16931 => "en16931",
        EInvoiceProfile.Extended => "extended",
        EInvoiceProfile.XRechnung => "xrechnung",
        EInvoiceProfile.Peppol => "peppol",
        _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Unknown e-invoice profile.")
    };

    /// <summary>Builds a registry out of a number of profiles.</summary>
    /// <remarks>
    /// Two profiles with one identifier are refused, as is a profile that is malformed: one with no
    /// identifier, no name, an unknown base profile, no specification identifier, an identifier
    /// pattern other than one with a single trailing '*', no syntax or a syntax its base profile is
    /// not written in, an incomplete or invalid PDF form, an invalid country or a key date without
    /// a name.
    /// </remarks>
    /// <exception cref="ArgumentException">A profile is malformed (see above).</exception>
    public static EInvoiceProfileRegistry Create(IEnumerable<EInvoiceProfileDefinition> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        var checked_ = new List<EInvoiceProfileDefinition>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            ArgumentNullException.ThrowIfNull(profile, nameof(profiles));
            // The profile is checked before its identifier is recorded, so a malformed profile
            // reports its own fault rather than a duplicate. The profiles are copied into a list,
            // so the source is enumerated only once and later changes to it do not reach the
            // registry.
            Check(profile);
            if (!ids.Add(profile.Id))
                throw new ArgumentException($"Two e-invoice profiles have the identifier '{profile.Id}'.", nameof(profiles));
            checked_.Add(profile);
        }

        return new EInvoiceProfileRegistry(checked_);
    }

    /// <summary>Reads a registry out of a profile JSON document.</summary>
    /// <remarks>The format is <see cref="FormatVersion"/>; a document of any other format is refused.</remarks>
    /// <exception cref="FormatException">The JSON is not one this build writes or reads.</exception>
    public static EInvoiceProfileRegistry Load(ReadOnlySpan<byte> utf8Json)
    {
        try
        {
            // JsonDocument.Parse takes memory it can hold on to, not a span, so the bytes are
            // copied first.
            using var document = JsonDocument.Parse(utf8Json.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("The e-invoice profile JSON is not an object.");

            // Version starts at 0 so that a document with no "version" fails the check below as
            // format 0, not as format 1.
            var version = 0;
            JsonElement? list = null;
            // A property given twice keeps its last value, because each case overwrites the one
            // before. "$schema" and "$comment" are accepted and ignored, so ToJson never writes
            // them back.
            foreach (var property in root.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "version":
                        version = property.Value.GetInt32();
                        break;
                    case "profiles":
                        list = property.Value;
                        break;
                    case "$schema":
                    case "$comment":
                        break;
                    default:
                        throw new FormatException($"The e-invoice profile JSON has an unknown property '{property.Name}'.");
                }
            }

            if (version != FormatVersion)
                throw new FormatException(string.Create(CultureInfo.InvariantCulture, $"The e-invoice profile JSON has format version {version}; this build reads version {FormatVersion}."));
            // This one test refuses both a missing "profiles" and one that is not an array.
            if (list is not { ValueKind: JsonValueKind.Array })
                throw new FormatException("The e-invoice profile JSON has no 'profiles' array.");

            var profiles = new List<EInvoiceProfileDefinition>();
            foreach (var item in list.Value.EnumerateArray())
                profiles.Add(ReadProfile(item));

            // Create checks every profile again, so a JSON document passes the same rules as
            // profiles given in code.
            return Create(profiles);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException($"The e-invoice profile JSON is not valid: {e.Message}", e);
        }
    }

    /// <summary>A registry with the profiles of this one and of <paramref name="profiles"/>; a profile of the same identifier replaces the earlier one.</summary>
    /// <remarks>A replaced profile keeps the place of the one it replaces; new profiles are added at the end.</remarks>
    public EInvoiceProfileRegistry With(IEnumerable<EInvoiceProfileDefinition> profiles)
    {
        // The added profiles pass through Create, so they are checked and two of them with one
        // identifier are refused before anything is merged.
        var added = Create(profiles);
        var merged = new List<EInvoiceProfileDefinition>(Profiles.Count + added.Profiles.Count);
        foreach (var profile in Profiles)
            merged.Add(added.TryGet(profile.Id, out var replacement) ? replacement : profile);
        foreach (var profile in added.Profiles)
            if (!_byId.ContainsKey(profile.Id))
                merged.Add(profile);
        return new EInvoiceProfileRegistry(merged);
    }

    /// <summary>The registry read out of <paramref name="utf8Json"/>, added to or replacing the profiles of this one.</summary>
    public EInvoiceProfileRegistry WithJson(ReadOnlySpan<byte> utf8Json) => With(Load(utf8Json).Profiles);

    /// <summary>True and <paramref name="profile"/> when <paramref name="id"/> names a profile this registry knows; case-insensitively and with the surrounding spaces removed.</summary>
    public bool TryGet(string? id, [NotNullWhen(true)] out EInvoiceProfileDefinition? profile)
    {
        profile = null;
        // A null identifier gives false rather than throwing. " basic " finds "basic".
        return id is not null && _byId.TryGetValue(id.Trim(), out profile);
    }

    /// <summary>The profile named <paramref name="id"/>; an <see cref="ArgumentException"/>, naming the profiles there are, when there is none.</summary>
    public EInvoiceProfileDefinition Get(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        if (!TryGet(id, out var profile))
            throw new ArgumentException($"There is no e-invoice profile '{id}'. Known profiles: {string.Join(", ", Profiles.Select(p => p.Id))}.", nameof(id));
        return profile;
    }

    /// <summary>The profile labelled <paramref name="profile"/>.</summary>
    public EInvoiceProfileDefinition Get(EInvoiceProfile profile) => Get(IdOf(profile));

    /// <summary>
    /// The profile a document declares, from its specification identifier (BT-24) — the profile
    /// whose <see cref="EInvoiceProfileDefinition.Identifiers"/> match it most specifically, else
    /// the profile the identifier is recognised as; no profile when it is empty or names none.
    /// </summary>
    /// <remarks>
    /// When the identifier is an unknown CIUS or extension of EN 16931 that falls back to an
    /// EN 16931 profile, the match carries a warning that the rules of that CIUS are not applied.
    /// </remarks>
    public EInvoiceProfileMatch Resolve(string? guidelineId)
    {
        // A null, empty or all-space identifier gives no profile and no warning.
        var id = guidelineId?.Trim() ?? string.Empty;
        if (id.Length == 0)
            return new EInvoiceProfileMatch(null, null);

        EInvoiceProfileDefinition? best = null;
        // Only a strictly longer match replaces the current one, so on a tie the profile listed
        // first in Profiles wins. Shipped profiles come before those added by With, so an added
        // profile wins a tie only by replacing a shipped one of the same identifier.
        var bestLength = -1;
        foreach (var profile in Profiles)
        {
            var length = profile.MatchLength(id);
            if (length > bestLength)
            {
                best = profile;
                bestLength = length;
            }
        }

        // Unknown is taken before the fallback below. The warning is therefore given only for a
        // profile found by parsing the identifier as a label, never for a pattern match.
        var unknown = best is null;
        if (unknown && EInvoiceProfiles.TryParse(id, out var enumValue))
            TryGet(IdOf(enumValue), out best);

        if (best is null)
            return new EInvoiceProfileMatch(null, null);
        // The warning needs all three conditions: the profile was found by the fallback, its base
        // is EN 16931, and the identifier starts with the 2017 or 2026 EN 16931 URN and contains a
        // '#'. For example, "urn:cen.eu:en16931:2017#conformant#x" gets the warning, while the
        // bare URN does not.
        if (unknown && best.BaseProfile == EInvoiceProfile.EN16931 && IsCiusOrExtension(id))
            return new EInvoiceProfileMatch(best,
                $"The specification identifier (BT-24) '{id}' names a CIUS or extension of EN 16931 this library does not know; the invoice is read and checked as plain EN 16931 ({best.Id}), without the rules of that CIUS. Register its profile with EInvoiceProfileRegistry.WithJson.");
        return new EInvoiceProfileMatch(best, null);
    }

    /// <summary>The profiles of this registry, written as the JSON document <see cref="Load(ReadOnlySpan{byte})"/> reads back.</summary>
    public byte[] ToJson()
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The writer has to be disposed, which flushes it, before WrittenSpan is read; otherwise
        // the last bytes can be missing. The "\n" line ending makes the output the same bytes on
        // every platform.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, NewLine = "\n" }))
            Write(writer);
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>Writes the profiles of this registry to <paramref name="writer"/>, without closing it.</summary>
    public void Write(Utf8JsonWriter writer)
    {
        // The caller owns the writer, so this method neither flushes nor disposes it.
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteStartObject();
        writer.WriteNumber("version", FormatVersion);
        writer.WriteStartArray("profiles");
        foreach (var profile in Profiles)
            WriteProfile(writer, profile);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    internal static string SyntaxName(EInvoiceSyntax syntax) => syntax switch
    {
        EInvoiceSyntax.Cii => "cii",
        EInvoiceSyntax.Ubl => "ubl",
        EInvoiceSyntax.EbInterface => "ebinterface",
        _ => throw new ArgumentOutOfRangeException(nameof(syntax), syntax, "Unknown e-invoice syntax.")
    };

    /// <summary>Whether an unknown specification identifier is a CIUS of, or an extension to, EN 16931 rather than a label this build was not built with.</summary>
    private static bool IsCiusOrExtension(string id) =>
        (id.StartsWith("urn:cen.eu:en16931:2017", StringComparison.OrdinalIgnoreCase)
         || id.StartsWith("urn:cen.eu:en16931:2026", StringComparison.OrdinalIgnoreCase))
        && id.Contains('#', StringComparison.Ordinal);

    // ---- the shipped profiles ----

    private static EInvoiceProfileRegistry LoadShipped()
    {
        using var stream = typeof(EInvoiceProfileRegistry).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException($"The embedded e-invoice profiles '{ResourceName}' are missing from this build.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        // GetBuffer hands over the stream's backing array without copying it, but that array can
        // be longer than what was written, so it is cut to Length. The cast to int limits the
        // resource to under 2 GB.
        return Load(copy.GetBuffer().AsSpan(0, (int)copy.Length));
    }

    // ---- checking a profile on its way in ----

    private static void Check(EInvoiceProfileDefinition p)
    {
        // All returns true for an empty string, so it is the IsNullOrWhiteSpace test that refuses
        // "". Upper-case letters are refused, which keeps every stored identifier lower case.
        if (string.IsNullOrWhiteSpace(p.Id) || !p.Id.All(static c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' or '.'))
            throw new ArgumentException($"The e-invoice profile identifier '{p.Id}' must be lower-case letters, digits, '-', '_' and '.'.", nameof(p));
        if (string.IsNullOrWhiteSpace(p.Name))
            throw new ArgumentException($"The e-invoice profile '{p.Id}' has no name.", nameof(p));
        // A number cast to the enum that names no member is refused here.
        if (!Enum.IsDefined(p.BaseProfile))
            throw new ArgumentException($"The e-invoice profile '{p.Id}' has an unknown base profile {(int)p.BaseProfile}.", nameof(p));
        // The specification identifier must already be trimmed: " x" and "x " are refused.
        if (string.IsNullOrWhiteSpace(p.GuidelineId) || p.GuidelineId.Trim() != p.GuidelineId)
            throw new ArgumentException($"The e-invoice profile '{p.Id}' has no specification identifier (BT-24), or one with spaces around it.", nameof(p));
        ArgumentNullException.ThrowIfNull(p.Identifiers, nameof(p));
        // "urn:x" and "urn:x*" pass. "*", "**" and "a*b" are refused, because any star must be the
        // last character. An empty Identifiers list passes.
        foreach (var pattern in p.Identifiers)
            if (string.IsNullOrWhiteSpace(pattern) || pattern == "*" || pattern.IndexOf('*', StringComparison.Ordinal) is var star && star >= 0 && star != pattern.Length - 1)
                throw new ArgumentException($"The e-invoice profile '{p.Id}' has the identifier pattern '{pattern}'; a pattern is not empty and has at most one '*', at its end.", nameof(p));
        if (p.Syntaxes is null || p.Syntaxes.Count == 0)
            throw new ArgumentException($"The e-invoice profile '{p.Id}' names no syntax.", nameof(p));
        foreach (var syntax in p.Syntaxes)
        {
            if (string.IsNullOrWhiteSpace(syntax.Version))
                throw new ArgumentException($"The e-invoice profile '{p.Id}' names the syntax {syntax.Syntax} without a version.", nameof(p));
            // UBL is allowed for EN 16931, XRechnung and Peppol, and for Extended only with that
            // exact specification identifier, compared case-sensitively. CII is allowed for every
            // base but Peppol. ebInterface is allowed only for EN 16931.
            var conforms = syntax.Syntax switch
            {
                EInvoiceSyntax.Ubl => p.BaseProfile is EInvoiceProfile.EN16931 or EInvoiceProfile.XRechnung or EInvoiceProfile.Peppol
                    || p.BaseProfile == EInvoiceProfile.Extended
                        && string.Equals(p.GuidelineId, "urn:cen.eu:en16931:2017#conformant#urn.cpro.gouv.fr:1p0:extended-ctc-fr", StringComparison.Ordinal),
                EInvoiceSyntax.Cii => p.BaseProfile is not EInvoiceProfile.Peppol, // PEPPOL's documents are UBL
                EInvoiceSyntax.EbInterface => p.BaseProfile is EInvoiceProfile.EN16931,
                _ => false
            };
            if (!conforms)
                throw new ArgumentException($"The e-invoice profile '{p.Id}' names the syntax {syntax.Syntax}, which its base profile {EInvoiceProfiles.ConformanceLevel(p.BaseProfile)} is not written in.", nameof(p));
        }
        // This passes when both the file name and the relationship are given or both are absent,
        // and fails when only one is.
        if ((p.FileName is null) != !p.Relationship.HasValue)
            throw new ArgumentException($"The e-invoice profile '{p.Id}' gives a PDF file name or a relationship without the other.", nameof(p));
        if (p.FileName is not null)
        {
            if (p.BaseProfile == EInvoiceProfile.Peppol)
                throw new ArgumentException($"The e-invoice profile '{p.Id}' builds on Peppol, which has no PDF form.", nameof(p));
            // "invoice.XML" passes. "dir/invoice.xml" and "invoice.pdf" are refused.
            if (!p.FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || p.FileName.IndexOfAny(['/', '\\']) >= 0)
                throw new ArgumentException($"The e-invoice profile '{p.Id}' has the PDF file name '{p.FileName}'; it must be a file name ending in .xml.", nameof(p));
            // Relationship has a value here, because the pairing test above required it alongside
            // the file name.
            if (!Enum.IsDefined(p.Relationship.GetValueOrDefault()))
                throw new ArgumentException($"The e-invoice profile '{p.Id}' has an unknown relationship.", nameof(p));
        }
        // Only the form is checked: "DE" passes, "de" and "DEU" are refused.
        if (p.Country is not null && (p.Country.Length != 2 || !p.Country.All(char.IsAsciiLetterUpper)))
            throw new ArgumentException($"The e-invoice profile '{p.Id}' has the country '{p.Country}'; use an upper-case ISO 3166-1 alpha-2 code.", nameof(p));
        // These lists may be empty but not null. Their entries are not checked.
        ArgumentNullException.ThrowIfNull(p.SchemaSets, nameof(p));
        ArgumentNullException.ThrowIfNull(p.RulePacks, nameof(p));
        ArgumentNullException.ThrowIfNull(p.CodeListOverlays, nameof(p));
        ArgumentNullException.ThrowIfNull(p.KeyDates, nameof(p));
        foreach (var keyDate in p.KeyDates)
            if (keyDate is null || string.IsNullOrWhiteSpace(keyDate.Name))
                throw new ArgumentException($"The e-invoice profile '{p.Id}' has a key date without a name.", nameof(p));
    }

    // ---- reading the JSON ----

    private static EInvoiceProfileDefinition ReadProfile(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw new FormatException("An entry of 'profiles' is not an object.");
        // An absent "identifiers", "schemaSets", "rulePacks" or "codeListOverlays" reads as an
        // empty list. An absent "syntaxes" gives an empty list, which Check then refuses.
        string? id = null, name = null, guidelineId = null, businessProcess = null, fileName = null, country = null;
        EInvoiceProfile? baseProfile = null;
        AFRelationship? relationship = null;
        IReadOnlyList<string> identifiers = Array.Empty<string>();
        IReadOnlyList<string> schemaSets = Array.Empty<string>(), rulePacks = Array.Empty<string>(), overlays = Array.Empty<string>();
        var syntaxes = new List<EInvoiceSyntaxVersion>();
        var keyDates = new List<EInvoiceKeyDate>();
        foreach (var property in item.EnumerateObject())
        {
            var value = property.Value;
            switch (property.Name)
            {
                case "id":
                    id = value.GetString();
                    break;
                case "name":
                    name = value.GetString();
                    break;
                case "base":
                    // Enum.TryParse also accepts numbers such as "2", so a value starting with a
                    // digit is refused and only member names are read. The null-forgiving
                    // GetString runs only after TryParse has succeeded on a non-null text.
                    if (!Enum.TryParse<EInvoiceProfile>(value.GetString(), ignoreCase: true, out var baseValue) || !Enum.IsDefined(baseValue) || char.IsAsciiDigit(value.GetString()![0]))
                        throw new FormatException($"'{value.GetString()}' is not a base profile; use one of {string.Join(", ", Enum.GetNames<EInvoiceProfile>())}.");
                    baseProfile = baseValue;
                    break;
                case "guidelineId":
                    guidelineId = value.GetString();
                    break;
                case "identifiers":
                    identifiers = Strings(value);
                    break;
                case "businessProcess":
                    businessProcess = value.ValueKind == JsonValueKind.Null ? null : value.GetString();
                    break;
                case "syntaxes":
                    foreach (var syntax in value.EnumerateArray())
                        syntaxes.Add(ReadSyntax(syntax));
                    break;
                case "pdf":
                    // "pdf": null means the same as leaving "pdf" out: no PDF form.
                    if (value.ValueKind != JsonValueKind.Null)
                        (fileName, relationship) = ReadPdf(value);
                    break;
                case "schemaSets":
                    schemaSets = Strings(value);
                    break;
                case "rulePacks":
                    rulePacks = Strings(value);
                    break;
                case "codeListOverlays":
                    overlays = Strings(value);
                    break;
                case "keyDates":
                    foreach (var keyDate in value.EnumerateArray())
                        keyDates.Add(ReadKeyDate(keyDate));
                    break;
                case "country":
                    country = value.ValueKind == JsonValueKind.Null ? null : value.GetString();
                    break;
                default:
                    throw new FormatException($"A profile has an unknown property '{property.Name}'.");
            }
        }

        // Only the presence of these four is checked here. Their contents are left to Check,
        // through Create.
        return new EInvoiceProfileDefinition
        {
            Id = id ?? throw new FormatException("A profile has no 'id'."),
            Name = name ?? throw new FormatException($"The profile '{id}' has no 'name'."),
            BaseProfile = baseProfile ?? throw new FormatException($"The profile '{id}' has no 'base'."),
            GuidelineId = guidelineId ?? throw new FormatException($"The profile '{id}' has no 'guidelineId'."),
            Identifiers = identifiers,
            BusinessProcess = businessProcess,
            Syntaxes = syntaxes,
            FileName = fileName,
            Relationship = relationship,
            SchemaSets = schemaSets,
            RulePacks = rulePacks,
            CodeListOverlays = overlays,
            KeyDates = keyDates,
            Country = country
        };
    }

    private static EInvoiceSyntaxVersion ReadSyntax(JsonElement value)
    {
        string? syntax = null, version = null;
        foreach (var property in value.EnumerateObject())
        {
            switch (property.Name)
            {
                case "syntax":
                    syntax = property.Value.GetString();
                    break;
                case "version":
                    version = property.Value.GetString();
                    break;
                default:
                    throw new FormatException($"A syntax has an unknown property '{property.Name}'.");
            }
        }

        // Syntax names are read case-insensitively. A missing "syntax" ends in the "is not a
        // syntax" error.
        return new EInvoiceSyntaxVersion(syntax?.ToLowerInvariant() switch
        {
            "cii" => EInvoiceSyntax.Cii,
            "ubl" => EInvoiceSyntax.Ubl,
            "ebinterface" => EInvoiceSyntax.EbInterface,
            _ => throw new FormatException($"'{syntax}' is not a syntax; use cii, ubl or ebinterface.")
        }, version ?? throw new FormatException($"The syntax {syntax} has no 'version'."));
    }

    private static (string FileName, AFRelationship Relationship) ReadPdf(JsonElement value)
    {
        string? fileName = null;
        AFRelationship? relationship = null;
        foreach (var property in value.EnumerateObject())
        {
            switch (property.Name)
            {
                case "fileName":
                    fileName = property.Value.GetString();
                    break;
                case "relationship":
                {
                    var text = property.Value.GetString();
                    // As for "base", a relationship given as a number is refused. A null text
                    // fails TryParse first, so text[0] is never reached on null.
                    if (!Enum.TryParse<AFRelationship>(text, ignoreCase: true, out var value2) || !Enum.IsDefined(value2) || text is not { Length: > 0 } || char.IsAsciiDigit(text[0]))
                        throw new FormatException($"'{text}' is not a relationship; use one of {string.Join(", ", Enum.GetNames<AFRelationship>())}.");
                    relationship = value2;
                    break;
                }
                default:
                    throw new FormatException($"'pdf' has an unknown property '{property.Name}'.");
            }
        }

        // Both properties are required inside "pdf", so a half-filled "pdf" object fails here,
        // before Check's pairing rule is reached.
        return (fileName ?? throw new FormatException("'pdf' has no 'fileName'."),
            relationship ?? throw new FormatException("'pdf' has no 'relationship'."));
    }

    private static EInvoiceKeyDate ReadKeyDate(JsonElement value)
    {
        string? name = null, description = null;
        DateOnly? date = null;
        foreach (var property in value.EnumerateObject())
        {
            switch (property.Name)
            {
                case "name":
                    name = property.Value.GetString();
                    break;
                case "description":
                    description = property.Value.GetString();
                    break;
                case "date":
                    // The format is exact, so a month or day written with one digit is refused.
                    if (!DateOnly.TryParseExact(property.Value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                        throw new FormatException($"The key date '{property.Value.GetString()}' is not a date in the form yyyy-MM-dd.");
                    date = day;
                    break;
                default:
                    throw new FormatException($"A key date has an unknown property '{property.Name}'.");
            }
        }

        // The description is optional. The name and the date are not.
        return new EInvoiceKeyDate(name ?? throw new FormatException("A key date has no 'name'."), date ?? throw new FormatException($"The key date '{name}' has no 'date'."), description);
    }

    /// <summary>
    /// An element that is not a string throws InvalidOperationException from GetString, which Load
    /// reports as a FormatException.
    /// </summary>
    private static string[] Strings(JsonElement value) =>
        value.EnumerateArray().Select(static e => e.GetString() ?? throw new FormatException("A list holds null instead of a text.")).ToArray();

    // ---- writing the JSON ----

    private static void WriteProfile(Utf8JsonWriter w, EInvoiceProfileDefinition p)
    {
        w.WriteStartObject();
        w.WriteString("id", p.Id);
        w.WriteString("name", p.Name);
        // The member name written here is read back case-insensitively by the "base" case.
        w.WriteString("base", p.BaseProfile.ToString());
        w.WriteString("guidelineId", p.GuidelineId);
        WriteStrings(w, "identifiers", p.Identifiers);
        // An omitted businessProcess reads back as null, so this value survives a round trip.
        if (p.BusinessProcess is not null)
            w.WriteString("businessProcess", p.BusinessProcess);
        w.WriteStartArray("syntaxes");
        foreach (var syntax in p.Syntaxes)
        {
            w.WriteStartObject();
            w.WriteString("syntax", SyntaxName(syntax.Syntax));
            w.WriteString("version", syntax.Version);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        if (p.HasPdfForm)
        {
            w.WriteStartObject("pdf");
            w.WriteString("fileName", p.FileName);
            w.WriteString("relationship", p.Relationship!.Value.ToString());
            w.WriteEndObject();
        }
        WriteStrings(w, "schemaSets", p.SchemaSets);
        WriteStrings(w, "rulePacks", p.RulePacks);
        WriteStrings(w, "codeListOverlays", p.CodeListOverlays);
        w.WriteStartArray("keyDates");
        foreach (var keyDate in p.KeyDates)
        {
            w.WriteStartObject();
            w.WriteString("name", keyDate.Name);
            // This is the same exact format that ReadKeyDate requires.
            w.WriteString("date", keyDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (keyDate.Description is not null)
                w.WriteString("description", keyDate.Description);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        if (p.Country is not null)
            w.WriteString("country", p.Country);
        w.WriteEndObject();
    }

    private static void WriteStrings(Utf8JsonWriter w, string name, IReadOnlyList<string> values)
    {
        w.WriteStartArray(name);
        foreach (var value in values)
            w.WriteStringValue(value);
        w.WriteEndArray();
    }
}
