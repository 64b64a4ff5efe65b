using System.Globalization;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Templates;

namespace Garrarix.Pdf.Merge;

/// <summary>
///   Ready-made combinations of <see cref="MergeOptions"/>, so a letter batch
///   takes a line or two to set up:
/// <code>
///   var options = MergePresets.DeutschePost(MergeOptions.Default with { Cover = cover },
///       bundleSheet: bundleSheet, sheetPerTray: true);
/// </code>
/// </summary>
public static class MergePresets
{
    /// <summary>
    ///   Registers the person filters on <paramref name="options"/>:
    ///   <c>salutation</c>, <c>addressName</c>, <c>postalAddress</c>,
    ///   <c>fullName</c>, <c>formalName</c>, <c>sortName</c>, <c>initials</c>,
    ///   <c>pronouns</c>, <c>pick</c> and <c>gendered</c>.
    /// </summary>
    /// <remarks><c>salutation</c> and <c>addressName</c> take an optional
    ///   language argument that overrides <paramref name="language"/>;
    ///   <c>postalAddress</c> takes an optional argument for its lines;
    ///   <c>pick</c> needs the female, the male and the neutral word;
    ///   <c>gendered</c> derives a missing neutral word in the given
    ///   <paramref name="style"/>.</remarks>
    public static TemplateOptions Persons(TemplateOptions options, GenderStyle style = GenderStyle.Star,
        string language = "de", PersonFields? fields = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Normalized once at registration; filters without a language argument use this value for
        // every record.
        var defaultLanguage = Person.Language(language);
        fields ??= PersonFields.Default;
        // Filters are stored by name, so registering again replaces earlier filters of the same
        // names.
        options.Filters["salutation"] = new((value, args, _) =>
            PersonOf(value, fields, "salutation").Salutation(LanguageArg(args, defaultLanguage)));
        options.Filters["addressName"] = new((value, args, _) =>
            PersonOf(value, fields, "addressName").AddressName(LanguageArg(args, defaultLanguage)));
        options.Filters["postalAddress"] = new((value, args, _) =>
        {
            // Checked before RecordOf so a missing value gets its own message rather than "not
            // nothing".
            if (value is null)
                throw new ArgumentException("postalAddress needs a record with address fields.");
            // A non-empty first argument selects the lines; otherwise null asks for the default
            // lines, and they are joined with '\n'.
            return string.Join('\n', Person.Address(RecordOf(value, "postalAddress"), defaultLanguage, fields)
                .Lines(args is [string { Length: > 0 } line, ..] ? line : null));
        });
        options.Filters["fullName"] = new((value, _, _) => PersonOf(value, fields, "fullName").FullName);
        options.Filters["formalName"] = new((value, _, _) => PersonOf(value, fields, "formalName").FormalName);
        options.Filters["sortName"] = new((value, _, _) => PersonOf(value, fields, "sortName").SortName);
        options.Filters["initials"] = new((value, _, _) => PersonOf(value, fields, "initials").Initials);
        options.Filters["pronouns"] = new((value, _, _) => PersonOf(value, fields, "pronouns").Pronouns ?? string.Empty);
        options.Filters["pick"] = new((value, args, culture) =>
        {
            // Exactly three arguments; a missing neutral word is an error here, while gendered
            // derives it.
            if (args is not [var female, var male, var neutral])
                throw new ArgumentException("pick needs three words: the female, the male and the neutral one. "
                                          + "The neutral word is required, so no record ends up without text.");
            return Person.PickWord(GenderOf(value, fields, culture, defaultLanguage),
                Word(female, culture), Word(male, culture), Word(neutral, culture));
        });
        options.Filters["gendered"] = new((value, args, culture) =>
        {
            // Two or three arguments; anything else fails at render time with this message.
            if (args is not ([_, _, _] or [_, _]))
                throw new ArgumentException("gendered needs the female and the male word, and optionally the neutral word.");
            var female = Word(args[0], culture);
            var male = Word(args[1], culture);
            // Two words: the neutral form is derived from them in the given style and language.
            var neutral = args.Count is 3 ? Word(args[2], culture) : Person.NeutralForm(female, male, style, defaultLanguage);
            return Person.PickWord(GenderOf(value, fields, culture, defaultLanguage), female, male, neutral);
        });
        return options;
    }

    /// <summary>
    ///   Double-sided postal batches: <see cref="MergeOptions.Duplex"/> and the
    ///   postal order by postal code and country, as in
    ///   <c>MergeOptions.Default with { Duplex = true, Order = MergeOrder.Postal(...) }</c>.
    /// </summary>
    public static MergeOptions Letters(MergeOptions? options = null, string? domesticCountry = null,
        string? postalCodeField = null, string? countryField = null) =>
        (options ?? MergeOptions.Default) with { Duplex = true, Order = MergeOrder.Postal(postalCodeField, countryField, domesticCountry) };

    /// <summary>
    ///   Deutsche Post letter batches: <see cref="MergeOptions.Duplex"/>, the
    ///   Deutsche Post order and, when given, the <paramref name="bundleSheet"/>
    ///   as separator ahead of every bundle, or of every tray with
    ///   <paramref name="sheetPerTray"/>.
    /// </summary>
    public static MergeOptions DeutschePost(MergeOptions? options = null,
        DeutschePostOptions? post = null, MergeTemplate? bundleSheet = null, bool sheetPerTray = false)
    {
        var order = MergeOrder.DeutschePost(post);
        // Without a tray capacity there are no trays, so no tray field to put a sheet ahead of.
        if (sheetPerTray && order.Options.TrayCapacity is null)
            throw new ArgumentException("A sheet per tray needs DeutschePostOptions.TrayCapacity.", nameof(sheetPerTray));
        var merged = (options ?? MergeOptions.Default) with { Duplex = true, Order = order };
        // SeparatorField names the field whose change starts a new separator sheet: the bundle by
        // default, the tray when asked.
        return bundleSheet is null ? merged : merged with { Separator = bundleSheet, SeparatorField = sheetPerTray ? "tray" : "bundle" };
    }

    /// <summary>
    ///   Sorts a merge into a print batch and breaks it into groups: the
    ///   <paramref name="sortBy"/> fields order the records, and a
    ///   <paramref name="groupSheet"/> is printed ahead of every group of
    ///   <paramref name="groupBy"/> (by default the first sort field).
    ///   <paramref name="cover"/>, when given, becomes the cover of the batch.
    /// </summary>
    public static MergeOptions PrintBatch(IReadOnlyList<string> sortBy, MergeOptions? options = null,
        MergeTemplate? cover = null, MergeTemplate? groupSheet = null, string? groupBy = null)
    {
        ArgumentNullException.ThrowIfNull(sortBy);
        if (sortBy.Count is 0)
            throw new ArgumentException("Name at least one field to sort by.", nameof(sortBy));
        // A blank name would sort on a field no record has, so it is refused.
        if (sortBy.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("A sort field has no name.", nameof(sortBy));
        // A group field without a sheet would be silently ignored, so it fails instead.
        if (groupBy is not null && groupSheet is null)
            throw new ArgumentException("A group field needs a group sheet; to sort only, leave it out.", nameof(groupBy));

        var unsorted = options ?? MergeOptions.Default;
        // Re-sorting would scatter the bundles that order builds.
        if (unsorted.Order is DeutschePostOrder)
            throw new ArgumentException("Deutsche Post bundles fix the order of the batch; sort with MergeOrder.DeutschePost alone, or start from other options.",
                nameof(options));
        // A copy, so inserting the group field never changes the caller's list.
        var fields = sortBy.ToList();
        if (groupSheet is not null)
        {
            // Example: sortBy ["zip", "name"] with groupBy "region" sorts by ["region", "zip",
            // "name"]; groupBy "ZIP" matches "zip" ignoring case and adds nothing.
            groupBy ??= fields[0];
            if (!string.Equals(groupBy, fields[0], StringComparison.OrdinalIgnoreCase))
                fields.Insert(0, groupBy); // the group comes before the rest of the sort
        }
        // Taken before the with below replaces Order, so the new comparer falls back on the
        // previous order and never on itself.
        var inner = unsorted.Order;
        var order = Comparer<MergeRecord>.Create((a, b) =>
        {
            foreach (var field in fields)
            {
                var compared = MergeOrder.CompareText(a.Text(field), b.Text(field));
                if (compared is not 0)
                    return compared;
            }
            // The work's own order decides between equal values; the record
            // number keeps the batch deterministic when even that is equal.
            var options = inner?.Compare(a, b) ?? 0;
            return options is 0 ? a.Number.CompareTo(b.Number) : options;
        });

        // Separator and cover from the given options stay unless a sheet or cover is passed.
        var merged = unsorted with { Order = order };
        if (cover is not null)
            merged = merged with { Cover = cover };
        // Without a group sheet, groupBy is null here (checked above), and the options keep their
        // own separator.
        return groupSheet is null ? merged : merged with { Separator = groupSheet, SeparatorField = groupBy };
    }

    /// <summary>
    ///   Inserter batches: the given OMR marks (the default marks when neither
    ///   marks nor a code is given) and the inserter code.
    /// </summary>
    public static MergeOptions Inserter(MergeOptions? options = null, OmrMarks? omr = null, InserterCode? code = null) =>
        (options ?? MergeOptions.Default) with { Omr = omr ?? (code is null ? OmrMarks.Default : null), InserterCode = code };

    /// <summary>
    /// Fails the render with the filter's name when the value yields no person.
    /// </summary>
    private static Person PersonOf(object? value, PersonFields fields, string filter) =>
        Person.FromValue(value, fields) ?? throw new ArgumentException(filter + " needs a record (an object with name and gender fields), not " + Describe(value) + ".");

    /// <summary>A record, a JSON object or a dictionary as a record.</summary>
    private static MergeRecord RecordOf(object? value, string filter) => value as MergeRecord ?? value switch
    {
        System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Object } element => MergeRecord.FromJson(element),
        IReadOnlyDictionary<string, object?> dictionary => new MergeRecord(dictionary),
        IDictionary<string, object?> dictionary => new MergeRecord(dictionary),
        _ => throw new ArgumentException(filter + " needs a record (an object with address fields), not " + Describe(value) + ".")
    };

    /// <summary>A record's gender, or else the gender its text states.</summary>
    private static PersonGender GenderOf(object? value, PersonFields fields, CultureInfo? culture, string language)
    {
        // A record decides by its gender field; any other value is read as text and its stated
        // gender is used.
        var person = Person.FromValue(value, fields);
        if (person is not null)
            return person.GenderIn(language);
        var text = MergeRecord.ToText(value, culture);
        return (PersonGender)StatedGender.Either(text, text, language);
    }

    /// <summary>The optional language argument of <c>salutation</c> and
    ///   <c>addressName</c>; without one, the language the filter was taken over with.</summary>
    private static string LanguageArg(IReadOnlyList<object?> args, string fallback) =>
        args is [string { Length: > 0 } language, ..] ? Person.Language(language) : fallback;

    /// <summary>A filter argument as text in the given culture.</summary>
    private static string Word(object? value, CultureInfo? culture) => MergeRecord.ToText(value, culture) ?? string.Empty;

    /// <summary>
    /// Names only the kind of value, never its content, so record data stays out of error messages.
    /// </summary>
    private static string Describe(object? value) => value is null ? "nothing" : value is string ? "a text" : $"a {value.GetType().Name}";
}
