using System.Collections.Frozen;
using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The code lists of the loaded e-invoice rule packs and the rule changes they carry.</summary>
internal sealed class EInvoiceRuleData
{
    /// <summary>The EN 16931 rule family.</summary>
    internal const string En16931Family = "en16931";
    /// <summary>The PEPPOL rule family.</summary>
    internal const string PeppolFamily = "peppol";

    /// <summary>The code lists of the EN 16931 validation artefact.</summary>
    internal static readonly string[] En16931Lists =
    [
        "currencies",
        "invoice-types",
        "payment-means",
        "allowance-reasons",
        "charge-reasons",
        "countries",
        "vatex",
        "eas",
        "units",
        "icd",
        "object-schemes",
        "note-subjects",
        "item-classifications"
    ];

    /// <summary>The code lists of the PEPPOL-EN16931-codes artefact.</summary>
    internal static readonly string[] PeppolLists =
    [
        "peppol-business-processes",
        "peppol-eas",
        "peppol-allowance-reasons",
        "peppol-charge-reasons",
        "peppol-invoice-types",
        "peppol-credit-note-types"
    ];

    /// <summary>The rule family for self-billing according to the Self-Billing Framework.</summary>
    internal const string PeppolSelfBillingFamily = "peppol-selfbilling";

    /// <summary>The code lists of the PEPPOL-SB-codes self-billing artefact.</summary>
    internal static readonly string[] PeppolSelfBillingLists =
    [
        "peppol-sb-business-processes",
        "peppol-sb-invoice-types",
        "peppol-sb-credit-note-types"
    ];

    /// <summary>The rule family of lists introduced with the EN 16931 2026 semantic model.</summary>
    internal const string En16931V2026Family = "en16931-2026";

    /// <summary>The rule family of the German XRechnung extension.</summary>
    internal const string XRechnungFamily = "xrechnung";

    /// <summary>The rule family of the French extension.</summary>
    internal const string FranceFamily = "france";

    /// <summary>The further EN 16931 code lists.</summary>
    internal static readonly string[] En16931FurtherLists =
    [
        "mime-codes",
        "mime-codes-2026",
        "vat-categories",
        "tax-point-codes-ubl",
        "tax-point-codes-cii",
        MinorUnitsList
    ];

    /// <summary>The further code lists of the PEPPOL extension.</summary>
    internal static readonly string[] PeppolFurtherLists =
    [
        "peppol-dk-payment-means",
        "peppol-dk-unspsc-versions",
        "peppol-nl-payment-means",
        "peppol-gr-document-types"
    ];

    /// <summary>The code lists of the German XRechnung extension.</summary>
    internal static readonly string[] XRechnungLists =
    [
        "xrechnung-mime-codes",
        "xrechnung-invoice-types",
        "xrechnung-credit-transfer-means",
        "xrechnung-card-means",
        "xrechnung-direct-debit-means"
    ];

    /// <summary>The code lists of the French extension.</summary>
    internal static readonly string[] FranceLists =
    [
        "france-billing-frames",
        "france-bar-values",
        "france-invoice-types",
        "france-self-billed-types",
        "france-factored-types",
        "france-credit-note-types",
        "france-corrective-types",
        "france-prepayment-types",
        "france-vat-rates",
        "france-attachment-descriptions",
        "france-status-codes",
        "france-status-processes",
        "france-status-roles",
        "france-status-with-reason",
        "france-status-reasons",
        "france-status-reasons-200",
        "france-status-reasons-206",
        "france-status-reasons-207",
        "france-status-reasons-208",
        "france-status-reasons-210",
        "france-status-reasons-210-public",
        "france-status-reasons-213",
        "france-status-reasons-221",
        "france-status-reasons-501"
    ];

    /// <summary>The rule family of the Romanian CIUS of EN 16931.</summary>
    internal const string RomaniaFamily = "ro-cius";

    /// <summary>The code lists of the Romanian CIUS rule pack.</summary>
    internal static readonly string[] RomaniaLists =
    [
        "ro-country-subdivisions",
        "ro-bucharest-sectors"
    ];

    /// <summary>The code list of the minor currency units, as CODE:DIGITS entries.</summary>
    internal const string MinorUnitsList = "currency-minor-units";

    /// <summary>The prefix of the code lists of status reasons per status code.</summary>
    internal const string FranceStatusReasonsPrefix = "france-status-reasons-";

    /// <summary>The code lists whose entries are integers.</summary>
    internal static readonly string[] NumericLists =
    [
        "peppol-invoice-types",
        "peppol-credit-note-types",
        "peppol-sb-invoice-types",
        "peppol-sb-credit-note-types",
        "peppol-dk-payment-means",
        "peppol-nl-payment-means",
        "xrechnung-invoice-types",
        "xrechnung-credit-transfer-means",
        "xrechnung-card-means",
        "xrechnung-direct-debit-means",
        "france-invoice-types",
        "france-self-billed-types",
        "france-factored-types",
        "france-credit-note-types",
        "france-corrective-types",
        "france-prepayment-types",
        "france-status-codes",
        "france-status-with-reason"
    ];

    /// <summary>The code lists whose entries are decimal rates.</summary>
    internal static readonly string[] DecimalLists = [ "france-vat-rates" ];

    /// <summary>Every code list that the packs together have to hold.</summary>
    internal static readonly string[] AllLists = [ .. En16931Lists, .. En16931FurtherLists, .. PeppolLists, .. PeppolFurtherLists, .. PeppolSelfBillingLists, .. XRechnungLists, .. FranceLists, .. RomaniaLists ];

    /// <summary>The table in use on this thread, or null when the shipped table is in force.</summary>
    [ThreadStatic]
    private static EInvoiceRuleData? _current;

    /// <summary>The shipped table, loaded the first time it is asked for.</summary>
    private static readonly Lazy<EInvoiceRuleData> ShippedData = new(LoadShipped);

    /// <summary>The loaded rule packs.</summary>
    private readonly EInvoiceRulePack[] _packs;

    /// <summary>ISO 4217 minor currency unit keyed by currency code.</summary>
    private readonly FrozenDictionary<string, int> _minorUnits;

    /// <summary>The code lists by name.</summary>
    private readonly Dictionary<string, FrozenSet<string>> _sets = new(StringComparer.Ordinal);

    /// <summary>The code lists keyed by name in their original ordering.</summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _lists = new(StringComparer.Ordinal);

    /// <summary>The code lists whose entries are integers, by name.</summary>
    private readonly Dictionary<string, (IReadOnlyList<int> Values, FrozenSet<int> Set)> _numbers = new(StringComparer.Ordinal);

    /// <summary>The code lists whose entries are decimals, by name.</summary>
    private readonly Dictionary<string, (IReadOnlyList<decimal> Values, FrozenSet<decimal> Set)> _decimals = new(StringComparer.Ordinal);

    /// <summary>Builds a table from the rule packs, taking a code list that no pack holds from <paramref name="fallback"/>.</summary>
    internal EInvoiceRuleData(
        IReadOnlyList<EInvoiceRulePack> packs,
        Func<EInvoiceRuleData>? fallback)
    {
        // The spread copies the packs into a new array, so later changes to the caller's list do
        // not change the table.
        _packs = [ .. packs ];

        foreach (string name in AllLists)
        {
            IReadOnlyList<string>? entries = null;

            // The first pack in the given order that holds a list wins, and later packs are not
            // searched. The order of the packs therefore decides which pack's version of a shared
            // list is used.
            foreach (EInvoiceRulePack pack in packs)
            {
                if (pack.CodeLists.TryGetValue(name, out IReadOnlyList<string>? found))
                {
                    entries = found;
                    break;
                }
            }

            // The fallback is invoked again for every list that no pack holds. Without a fallback,
            // one missing list makes the constructor throw, and no table is built.
            entries ??= fallback?.Invoke().List(name) ??
                throw new InvalidOperationException($"No e-invoice rule pack has the code list '{name}'.");

            // Entries are trimmed before duplicates are dropped, so " EUR" and "EUR" become one
            // entry "EUR". The list and the set built from it therefore always hold the same
            // entries.
            IReadOnlyList<string> ordered = [ .. entries.Select(static code => code.Trim()).Distinct(StringComparer.Ordinal) ];
            _lists[name] = ordered;
            _sets[name] = ordered.ToFrozenSet(StringComparer.Ordinal);
        }

        foreach (string name in NumericLists)
        {
            // NumberStyles.None accepts digits only, with no sign, spaces or separators. A
            // non-numeric entry throws and stops construction. Distinct runs after parsing because
            // "01" and "1" are distinct strings but both give 1.
            int[] values = [ .. _lists[name].Select(static code => int.Parse(code, NumberStyles.None, CultureInfo.InvariantCulture)).Distinct() ];
            _numbers[name] = (values, values.ToFrozenSet());
        }

        foreach (string name in DecimalLists)
        {
            // Only a decimal point is allowed, with no sign or thousands separator. "20" and
            // "20.0" are different strings but equal decimals, so they collapse to one value here.
            decimal[] values = [ .. _lists[name].Select(static code => decimal.Parse(code, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)).Distinct() ];
            _decimals[name] = (values, values.ToFrozenSet());
        }

        // This must run after the list loop, since it reads the trimmed list. A malformed entry
        // throws and stops construction.
        _minorUnits = ParseMinorUnits(_lists[MinorUnitsList]);

        // Set throws KeyNotFoundException for an unknown name. Every name used here is in
        // AllLists, so the loop above has filled it.
        Currencies = Set("currencies");
        InvoiceTypes = Set("invoice-types");
        PaymentMeans = Set("payment-means");
        AllowanceReasons = Set("allowance-reasons");
        ChargeReasons = Set("charge-reasons");
        Countries = Set("countries");
        ExemptionReasons = Set("vatex");
        ElectronicAddressSchemes = Set("eas");
        UnitCodes = Set("units");
        IdentifierSchemes = Set("icd");
        ObjectIdentifierSchemes = Set("object-schemes");
        NoteSubjects = Set("note-subjects");
        ItemClassificationSchemes = Set("item-classifications");
        PeppolBusinessProcesses = Set("peppol-business-processes");
        PeppolAddressSchemes = Set("peppol-eas");
        PeppolAllowanceReasons = Set("peppol-allowance-reasons");
        PeppolChargeReasons = Set("peppol-charge-reasons");
        // NumberSet reads _numbers, so the numeric loop above must run before these assignments.
        PeppolInvoiceTypes = NumberSet("peppol-invoice-types");
        PeppolCreditNoteTypes = NumberSet("peppol-credit-note-types");
        PeppolSelfBillingProcesses = Set("peppol-sb-business-processes");
        PeppolSelfBillingInvoiceTypes = NumberSet("peppol-sb-invoice-types");
        PeppolSelfBillingCreditNoteTypes = NumberSet("peppol-sb-credit-note-types");
    }

    /// <summary>The rule data of the newest pack of each registered rule family.</summary>
    public static EInvoiceRuleData Shipped => ShippedData.Value;

    /// <summary>The rule data in force, the table given to <see cref="Use"/> when one is in force.</summary>
    public static EInvoiceRuleData Current => _current ?? Shipped;

    /// <summary>The currency codes of ISO 4217.</summary>
    public FrozenSet<string> Currencies { get; }

    /// <summary>The invoice type codes of UNTDID 1001.</summary>
    public FrozenSet<string> InvoiceTypes { get; }

    /// <summary>The payment means codes of UNTDID 4461.</summary>
    public FrozenSet<string> PaymentMeans { get; }

    /// <summary>The allowance reason codes.</summary>
    public FrozenSet<string> AllowanceReasons { get; }

    /// <summary>The charge reason codes.</summary>
    public FrozenSet<string> ChargeReasons { get; }

    /// <summary>The ISO 3166 alpha-2 country codes.</summary>
    public FrozenSet<string> Countries { get; }

    /// <summary>The VAT exemption reason codes.</summary>
    public FrozenSet<string> ExemptionReasons { get; }

    /// <summary>The electronic address scheme codes.</summary>
    public FrozenSet<string> ElectronicAddressSchemes { get; }

    /// <summary>The unit of measure codes of UN/ECE Recommendation 20 and 21.</summary>
    public FrozenSet<string> UnitCodes { get; }

    /// <summary>The identifier scheme codes of ISO 6523.</summary>
    public FrozenSet<string> IdentifierSchemes { get; }

    /// <summary>The object identifier scheme codes.</summary>
    public FrozenSet<string> ObjectIdentifierSchemes { get; }

    /// <summary>The note subject codes of UNCL 4451.</summary>
    public FrozenSet<string> NoteSubjects { get; }

    /// <summary>The item classification scheme codes of UNTDID 7143.</summary>
    public FrozenSet<string> ItemClassificationSchemes { get; }

    /// <summary>The PEPPOL business process types.</summary>
    public FrozenSet<string> PeppolBusinessProcesses { get; }

    /// <summary>The PEPPOL electronic address schemes.</summary>
    public FrozenSet<string> PeppolAddressSchemes { get; }

    /// <summary>The PEPPOL allowance reason codes.</summary>
    public FrozenSet<string> PeppolAllowanceReasons { get; }

    /// <summary>The PEPPOL charge reason codes.</summary>
    public FrozenSet<string> PeppolChargeReasons { get; }

    /// <summary>The PEPPOL invoice type codes.</summary>
    public FrozenSet<int> PeppolInvoiceTypes { get; }

    /// <summary>The PEPPOL credit note type codes.</summary>
    public FrozenSet<int> PeppolCreditNoteTypes { get; }

    /// <summary>The PEPPOL self-billing business process types.</summary>
    public FrozenSet<string> PeppolSelfBillingProcesses { get; }

    /// <summary>The PEPPOL self-billing invoice type codes.</summary>
    public FrozenSet<int> PeppolSelfBillingInvoiceTypes { get; }

    /// <summary>The PEPPOL self-billing credit note type codes.</summary>
    public FrozenSet<int> PeppolSelfBillingCreditNoteTypes { get; }

    /// <summary>The code lists of one rule family, or none for a family without them.</summary>
    public static IReadOnlyList<string> RequiredLists(string family)
    {
        // Family names are matched ignoring case. Families not named here, such as xrechnung,
        // france, ro-cius and en16931-2026, get an empty list.
        if (string.Equals(family, En16931Family, StringComparison.OrdinalIgnoreCase))
            return En16931Lists;
        if (string.Equals(family, PeppolFamily, StringComparison.OrdinalIgnoreCase))
            return PeppolLists;
        if (string.Equals(family, PeppolSelfBillingFamily, StringComparison.OrdinalIgnoreCase))
            return PeppolSelfBillingLists;

        return [];
    }

    /// <summary>Makes <paramref name="data"/> the rule data in force on this thread until the result of the call is disposed.</summary>
    public static Scope Use(EInvoiceRuleData data)
    {
        // The previous table is saved so that scopes can nest. Each scope must be disposed in
        // reverse order of its Use call, because Dispose writes back the value captured here. The
        // field is thread-static, so other threads are unaffected, and disposing on another thread
        // changes that thread's table instead.
        EInvoiceRuleData? previous = _current;
        _current = data;
        return new Scope(previous);
    }

    /// <summary>True when any loaded pack changes the named rule.</summary>
    public bool Changes(string rule)
    {
        // A single pack is enough, so the order of the packs does not matter here.
        foreach (EInvoiceRulePack pack in _packs)
        {
            if (pack.Changes(rule))
                return true;
        }

        return false;
    }

    /// <summary>True when any loaded pack adds the named rule.</summary>
    public bool Adds(string rule)
    {
        foreach (EInvoiceRulePack pack in _packs)
        {
            if (pack.Adds(rule))
                return true;
        }

        return false;
    }

    /// <summary>The code list entries by name, as a set.</summary>
    public FrozenSet<string> Set(string name) => _sets[name];

    /// <summary>Joins the entries of one code list alternatively, each printed with a comma and the last one with "or", for an expression that reads "a comma b or c".</summary>
    internal static string Either<T>(IReadOnlyList<T> codes) where T : IFormattable =>
        Alternatives([ .. codes.Select(static code => code.ToString(null, CultureInfo.InvariantCulture)) ]);

    /// <summary>Joins the entries of one code list alternatively, each printed with a comma and the last one with "or", for an expression that reads "a comma b or c".</summary>
    internal static string Either(IReadOnlyList<string> codes) => Alternatives([ .. codes ]);

    /// <summary>
    /// ["A", "B", "C"] gives "A, B or C", one entry gives that entry alone, and an empty list gives
    /// an empty string.
    /// </summary>
    private static string Alternatives(string[] codes) => codes.Length > 1
        ? string.Join(", ", codes[..^1]) + " or " + codes[^1]
        : string.Concat(codes);

    /// <summary>The code list entries by name, in their original ordering.</summary>
    public IReadOnlyList<string> List(string name) => _lists[name];

    /// <summary>The code list entries by name, or null when no list of that name is known.</summary>
    public IReadOnlyList<string>? TryList(string name) =>
        _lists.GetValueOrDefault(name);

    /// <summary>The code list entries by name, converted to integers.</summary>
    public IReadOnlyList<int> Numbers(string name) => _numbers[name].Values;

    /// <summary>The code list entries by name, converted to integers.</summary>
    public FrozenSet<int> NumberSet(string name) => _numbers[name].Set;

    /// <summary>The code list entries by name, converted to decimals.</summary>
    public IReadOnlyList<decimal> Decimals(string name) => _decimals[name].Values;

    /// <summary>The code list entries by name, converted to decimals.</summary>
    public FrozenSet<decimal> DecimalSet(string name) => _decimals[name].Set;

    /// <summary>The minor currency unit of the currency, or two when the currency is unknown.</summary>
    public int MinorUnit(string? currency) =>
        currency is not null && _minorUnits.TryGetValue(currency.Trim().ToUpperInvariant(), out int digits)
            ? digits
            : 2;

    /// <summary>Splits one CODE:DIGITS entry from the minor units list, false for an entry that is not one.</summary>
    internal static bool TryParseMinorUnit(string entry, out string currency, out int digits)
    {
        int separator = entry.IndexOf(':', StringComparison.Ordinal);
        // separator > 0 requires at least one character before the colon. So ":2" and an entry
        // without a colon both give an empty currency and fail. " jpy :0" gives "JPY".
        currency = separator > 0 ? entry[..separator].Trim().ToUpperInvariant() : string.Empty;
        // digits must be assigned here because TryParse is skipped when the currency check fails.
        digits = 0;
        // The currency must be exactly three characters after trimming. The digits must be a plain
        // unsigned number from 0 to 6, so "JPY: 0" fails on the space. The currency check comes
        // first, so a missing colon never reaches the slice.
        return currency.Length == 3 &&
            int.TryParse(entry.AsSpan()[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out digits) &&
            digits <= 6;
    }

    /// <summary>Reads the CODE:DIGITS entries of the minor units list, throwing when one is malformed so a broken pack fails here.</summary>
    private static FrozenDictionary<string, int> ParseMinorUnits(IReadOnlyList<string> entries)
    {
        Dictionary<string, int> units = new(StringComparer.Ordinal);

        foreach (string entry in entries)
        {
            if (!TryParseMinorUnit(entry, out string currency, out int digits))
                throw new InvalidOperationException($"The entry '{entry}' of the code list '{MinorUnitsList}' is not CODE:DIGITS, such as JPY:0.");
            // Entries that differ only in spelling, such as "jpy:0" and "JPY:0", or that repeat a
            // code with other digits, map to one key. The last such entry wins.
            units[currency] = digits;
        }

        // Keys are stored in upper case, matching the trimming and upper-casing in MinorUnit.
        return units.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>Loads the shipped table from the newest pack of each family in the registry.</summary>
    private static EInvoiceRuleData LoadShipped()
    {
        EInvoiceRulePackRegistry registry = EInvoiceRulePackRegistry.Default;
        // Families for which Newest gives null are dropped by OfType. With no fallback, any list
        // missing from every pack throws here. Because Lazy caches an exception thrown by its
        // factory, every later read of Shipped throws the same error.
        return new([ .. registry.Families.Select(registry.Newest).OfType<EInvoiceRulePack>() ], fallback: null);
    }

    /// <summary>Restores the table in force before the call of <see cref="Use"/>.</summary>
    internal readonly struct Scope(EInvoiceRuleData? previous) : IDisposable
    {
        /// <summary>
        /// A default Scope holds null, so disposing it brings back the shipped table.
        /// </summary>
        public void Dispose() => _current = previous;
    }
}
