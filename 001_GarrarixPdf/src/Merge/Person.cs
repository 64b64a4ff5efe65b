using System.Collections.Generic;
using System.Text;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Templates;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// One person, as a letter knows how to address them: the names, the gender and whether they are
/// addressed formally or informally — and, built from that, the salutation.
/// </summary>
/// <remarks>
/// <para>
/// The gender is the one the record states. Where it states none, the person's own pronouns decide,
/// read in the letter's language (see <see cref="AddressedGender"/>). A gender that cannot be
/// resolved gets the neutral word, never a guessed one.
/// </para>
/// <para>
/// <b>The informal form is opt-in.</b> Only a form field (<see cref="PersonFields.Form"/>) holding
/// one of the informal words selects it; anything else is addressed formally.
/// </para>
/// </remarks>
public sealed record Person
{
    /// <summary>What the record's form field has to hold for the informal form — "informal",
    /// "du", "true", "1" and their French, Spanish and Portuguese counterparts.</summary>
    private static readonly HashSet<string> InformalWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "informal", "du", "tu", "tú", "você", "voce", "true", "1", "yes", "ja",
    };

    public string? GivenName { get; init; }

    public string? FamilyName { get; init; }

    public string? Particle { get; init; }

    public string? Title { get; init; }

    public string? ProfessionalTitle { get; init; }

    /// <summary>
    /// Unspecified means the stated pronouns decide, read in the letter's language (see GenderIn).
    /// </summary>
    public PersonGender Gender { get; init; }

    public PersonAddressForm Form { get; init; }

    /// <summary>
    /// The raw pronoun phrase. It is only read while Gender is Unspecified.
    /// </summary>
    public string? Pronouns { get; init; }

    /// <summary>Builds a person from a merge record, through the field mapping — the default mapping
    /// when none is given.</summary>
    /// <remarks>The gender is the record's <i>statement</i>: however the form has named it — see
    /// <see cref="PersonFields.Gender"/>.</remarks>
    public static Person FromRecord(MergeRecord record, PersonFields? fields = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        fields ??= PersonFields.Default;

        // Form is informal only when the trimmed value matches InformalWords, ignoring case. A
        // missing value or one like "no" or "formal" gives Formal.
        return new Person
        {
            GivenName = First(record, fields.GivenName),
            FamilyName = First(record, fields.FamilyName),
            Particle = First(record, fields.Particle),
            Title = First(record, fields.Title),
            ProfessionalTitle = First(record, fields.ProfessionalTitle),
            Gender = ParseGender(First(record, fields.Gender)),
            Form = First(record, fields.Form) is { } form && InformalWords.Contains(form.Trim())
                ? PersonAddressForm.Informal
                : PersonAddressForm.Formal,
            Pronouns = First(record, fields.Pronouns),
        };
    }

    /// <summary>Reads a gender out of a loose value — delegated to <see cref="StatedGender.Parse"/>,
    /// the reading every statement of a gender shares.</summary>
    public static PersonGender ParseGender(string? value) =>
        (PersonGender)Templates.StatedGender.Parse(value);

    /// <summary>The salutation of a letter to this person in <paramref name="language"/>.</summary>
    public string Salutation(string language = "de") =>
        PersonSalutations.For(this, Language(language));

    /// <summary>The name as it stands in the address block of a letter in <paramref name="language"/>.</summary>
    public string AddressName(string language = "de") =>
        PersonSalutations.AddressName(this, Language(language));

    /// <summary>The postal address of a merge record: to the organisation, for the attention of the
    /// person, where the record names one; otherwise to the person.</summary>
    public static PostalAddress Address(MergeRecord record, string language = "de", PersonFields? fields = null)
    {
        ArgumentNullException.ThrowIfNull(record);
        fields ??= PersonFields.Default;

        // Language is only checked inside AddressName, so a language outside de, en, es, fr and pt
        // throws there.
        var person = FromRecord(record, fields);
        var organization = First(record, fields.Organization);
        var name = person.AddressName(language);
        var country = First(record, fields.Country);
        // With an organisation, the firm is the recipient and the person moves to Attention.
        // Without one, the name is the recipient, which is empty when the record names nobody.
        return new PostalAddress(
            organization ?? name,
            First(record, fields.Street),
            First(record, fields.PostalCode),
            First(record, fields.City),
            country?.ToUpperInvariant())
        {
            Attention = organization is not null && name.Length > 0 ? name : null,
            Street2 = First(record, fields.Street2),
            Region = First(record, fields.Region),
        };
    }

    /// <summary>Given name, particle and family name — no academic or professional titles.</summary>
    public string FullName => Join(GivenName, Particle, FamilyName);

    /// <summary>The name a person is addressed by after being introduced once: with the particle
    /// ("van der Meer") and without any title ("Prof. Dr.").</summary>
    public string Surname => Join(Particle, FamilyName);

    /// <summary>"Prof. Dr. Maria van der Meer" — for a listing, never for a letter's start.</summary>
    public string FormalName => Join(Title, ProfessionalTitle, GivenName, Particle, FamilyName);

    /// <summary>"Meer, Maria van der" — for indexes and sorting.</summary>
    public string SortName
    {
        get
        {
            // The particle goes with the given name, not the family name, so it does not affect
            // where the entry sorts.
            var given = Join(GivenName, Particle);
            if (string.IsNullOrEmpty(FamilyName))
                return given;
            // A given name and particle that are both blank leave the family name alone, with no
            // trailing comma.
            return given.Length == 0 ? FamilyName.Trim() : FamilyName.Trim() + ", " + given;
        }
    }

    /// <summary>"M. A. P." — for signature lines.</summary>
    public string Initials
    {
        get
        {
            var letters = new StringBuilder();
            // Splitting on hyphens as well as spaces turns "Anna-Lena Petersen" into "A. L. P.".
            // Particle and titles are not used, and a null name adds nothing.
            foreach (var word in (GivenName + " " + FamilyName).Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries))
            {
                // RemoveEmptyEntries guarantees every word has a first character. Words starting
                // with a non-letter, such as "(Jr.)", give no initial.
                if (!char.IsLetter(word[0]))
                    continue;
                _ = letters.Append(letters.Length == 0 ? string.Empty : " ").Append(char.ToUpperInvariant(word[0])).Append('.');
            }
            return letters.ToString();
        }
    }

    /// <summary>The gender a letter in <paramref name="language"/> is written to: the record's stated
    /// gender where there is one, otherwise the one the person's stated pronouns name in that
    /// language.</summary>
    public PersonGender AddressedGender(string language = "de") => GenderIn(Language(language));

    /// <summary>One of three words for <i>the</i> person: the woman's on a female letter, the man's
    /// on a male one, and <paramref name="neutral"/> when the gender is not known. Without a
    /// language, the stated pronouns are read in no particular language.</summary>
    /// <param name="female">Word for a woman, e.g. <c>"informiert"</c>.</param>
    /// <param name="male">Word for a man.</param>
    /// <param name="neutral">Word for neither gender.</param>
    public string Pick(string female, string male, string neutral) =>
        PickWord(Gender is not PersonGender.Unspecified ? Gender : (PersonGender)StatedGender.ParsePronouns(Pronouns, null), female, male, neutral);

    /// <summary>As <see cref="Pick(string,string,string)"/>, but with the stated pronouns read in
    /// <paramref name="language"/>. Pronouns not recognised there give the neutral word.</summary>
    public string Pick(string female, string male, string neutral, string language) =>
        PickWord(AddressedGender(language), female, male, neutral);

    /// <summary>As <see cref="Pick(string,string,string,string)"/>, for a pair of gendered words whose
    /// neutral form can be built from the pair.</summary>
    /// <remarks>With <paramref name="neutral"/> omitted, the neutral word comes from
    /// <see cref="NeutralForm"/> in the given <paramref name="style"/>.</remarks>
    public string Gendered(string female, string male, GenderStyle style = GenderStyle.Star, string? neutral = null, string language = "de") =>
        PickWord(AddressedGender(language), female, male, neutral ?? NeutralForm(female, male, style, language));

    /// <summary>The gender a letter to this person is written to: the record's statement where there is
    /// one, otherwise what their stated pronouns say in <paramref name="language"/>.</summary>
    internal PersonGender GenderIn(string language) =>
        Gender is not PersonGender.Unspecified ? Gender : (PersonGender)StatedGender.ParsePronouns(Pronouns, language);

    /// <summary>The word for the given gender: female, male, or the neutral one for any other.</summary>
    internal static string PickWord(PersonGender gender, string female, string male, string neutral)
    {
        ArgumentNullException.ThrowIfNull(female);
        ArgumentNullException.ThrowIfNull(male);
        ArgumentNullException.ThrowIfNull(neutral);
        // Every word is null-checked before the switch, even one that is not picked. Any gender
        // other than Female or Male gets the neutral word.
        return gender switch
        {
            PersonGender.Female => female,
            PersonGender.Male => male,
            _ => neutral,
        };
    }

    /// <summary>The neutral form of a gendered pair. In <see cref="GenderStyle.Star"/> or
    /// <see cref="GenderStyle.Colon"/> style, a feminine word ending in <c>innen</c> or <c>in</c>
    /// gets the separator before that ending (<c>Schülerinnen</c> gives <c>Schüler*innen</c>).
    /// Otherwise both words are written out, joined by the language's "or".</summary>
    /// <remarks><see cref="GenderStyle.Neutral"/> has no separator of its own, so it is an argument
    /// error: the caller gives the neutral word.</remarks>
    internal static string NeutralForm(string female, string male, GenderStyle style, string language)
    {
        ArgumentNullException.ThrowIfNull(female);
        ArgumentNullException.ThrowIfNull(male);
        if (style is GenderStyle.Neutral)
            throw new ArgumentException(
                $"The gender style is neutral wording, so give the neutral word for '{female}' / '{male}' yourself.", nameof(style));
        // "Ärztin" gives "Ärzt*in" and "Schülerinnen" gives "Schüler*innen". The length check
        // keeps a bare "in" as it is. The match is case-sensitive and does not look at the
        // language.
        if (style is GenderStyle.Star or GenderStyle.Colon)
            foreach (var suffix in new[] { "innen", "in" }) // longest first: must not lose the n to "in"
                if (female.Length > suffix.Length && female.EndsWith(suffix, StringComparison.Ordinal))
                    return string.Concat(female.AsSpan(0, female.Length - suffix.Length), style is GenderStyle.Star ? "*" : ":", suffix);
        // No affix applies: both words are written out, joined by the language's "or".
        var connector = Language(language) switch
        {
            "en" => " or ",
            "es" => " o ",
            "fr" or "pt" => " ou ",
            _ => " oder ",
        };
        return female + connector + male;
    }

    /// <summary>The lower-case base of <paramref name="language"/> — <c>"de-DE"</c> is <c>"de"</c>.
    /// Only languages with salutations are accepted; any other is an error, never a guess.</summary>
    internal static string Language(string language)
    {
        ArgumentNullException.ThrowIfNull(language);
        var baseLanguage = language.Trim();
        // The cut only applies past position 0, so "-de" stays whole and is rejected. "pt_BR"
        // gives "pt" and " EN-gb " gives "en".
        var cut = baseLanguage.IndexOfAny(['-', '_']);
        baseLanguage = (cut > 0 ? baseLanguage[..cut] : baseLanguage).ToLowerInvariant();
        if (baseLanguage is not ("de" or "en" or "es" or "fr" or "pt"))
            throw new ArgumentException(
                $"Salutations exist for de, en, es, fr and pt, not '{language}'.", nameof(language));
        return baseLanguage;
    }

    /// <summary>
    /// A record, a JSON object or a dictionary becomes a person. Anything else, including null, a
    /// JSON array or a string, gives null rather than an error. A type that is both kinds of
    /// dictionary takes the read-only arm.
    /// </summary>
    internal static Person? FromValue(object? value, PersonFields fields) => value switch
    {
        MergeRecord record => FromRecord(record, fields),
        System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Object } json
            => FromRecord(MergeRecord.FromJson(json), fields),
        IReadOnlyDictionary<string, object?> dict => FromRecord(new MergeRecord(dict), fields),
        IDictionary<string, object?> dict => FromRecord(new MergeRecord(dict), fields),
        _ => null,
    };

    /// <summary>
    /// Null and blank parts are dropped and the rest are trimmed, so spaces never double and
    /// all-blank input gives "". Join(" Prof. ", null, "Maria") gives "Prof. Maria".
    /// </summary>
    internal static string Join(params string?[] parts)
    {
        var result = new StringBuilder();
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            _ = result.Append(result.Length == 0 ? string.Empty : " ").Append(part.Trim());
        }
        return result.ToString();
    }

    private static string? First(MergeRecord record, IReadOnlyList<string> names)
    {
        foreach (var name in names)
        {
            var value = record.Text(name);
            // A whitespace-only value counts as absent, so the next synonym is tried. The value
            // returned is trimmed.
            if (value is not null && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return null;
    }
}
