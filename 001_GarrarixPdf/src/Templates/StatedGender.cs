using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace Garrarix.Pdf.Templates;

// A stated gender, normalised across languages and forms. Reads the form-of-address fields
// (gender / anrede / geschlecht / sex…) and the self-described pronoun fields (pronomen /
// pronombres…) of a record, or a single stated value.
internal static class StatedGender
{
  // The form-of-address fields, tried in order and matched case-insensitively.
  public static IReadOnlyList<string> Fields { get; } =
  [
    "gender", "formOfAddress", "salutation", "anrede", "geschlecht", "sex",
  ];

  // The fields that carry a stated pronoun set rather than a form of address.
  public static IReadOnlyList<string> PronounFields { get; } =
  [
    "pronouns", "pronomen", "pronoms", "pronombres", "pronomes",
  ];

  /// <summary>
  /// Adapts a dictionary that is only mutable to the read-only view, so one First overload serves
  /// both. A Dictionary&lt;string, object?&gt; implements both interfaces and is matched by the
  /// read-only case first.
  /// </summary>
  private sealed class ReadOnly(
    IDictionary<string, object?> map) : IReadOnlyDictionary<string, object?>
  {
    public object? this[string key] => map[key];
    public IEnumerable<string> Keys => map.Keys;
    public IEnumerable<object?> Values => map.Values;
    public int Count => map.Count;
    public bool ContainsKey(string key) => map.ContainsKey(key);
    public bool TryGetValue(string key, out object? value) => map.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => map.GetEnumerator();
  }

  // The stated words and codes, read case-insensitively: the female, male and diverse words,
  // codes and titles across languages.
  private static readonly Dictionary<string, StatedGenderKind> Words =
    new(StringComparer.OrdinalIgnoreCase)
    {
      // female
      ["f"] = StatedGenderKind.Female, ["w"] = StatedGenderKind.Female,
      ["female"] = StatedGenderKind.Female, ["woman"] = StatedGenderKind.Female,
      ["weiblich"] = StatedGenderKind.Female, ["frau"] = StatedGenderKind.Female,
      ["ms"] = StatedGenderKind.Female, ["ms."] = StatedGenderKind.Female,
      ["mrs"] = StatedGenderKind.Female, ["mrs."] = StatedGenderKind.Female,
      ["miss"] = StatedGenderKind.Female, ["madame"] = StatedGenderKind.Female,
      ["mme"] = StatedGenderKind.Female, ["mme."] = StatedGenderKind.Female,
      ["femme"] = StatedGenderKind.Female, ["féminin"] = StatedGenderKind.Female,
      ["sra"] = StatedGenderKind.Female, ["sra."] = StatedGenderKind.Female,
      ["señora"] = StatedGenderKind.Female, ["senhora"] = StatedGenderKind.Female,
      ["femenino"] = StatedGenderKind.Female, ["feminino"] = StatedGenderKind.Female,
      ["mujer"] = StatedGenderKind.Female, ["mulher"] = StatedGenderKind.Female,
      // male
      ["m"] = StatedGenderKind.Male, ["male"] = StatedGenderKind.Male,
      ["man"] = StatedGenderKind.Male, ["männlich"] = StatedGenderKind.Male,
      ["maennlich"] = StatedGenderKind.Male, ["herr"] = StatedGenderKind.Male,
      ["herrn"] = StatedGenderKind.Male, ["mr"] = StatedGenderKind.Male,
      ["mr."] = StatedGenderKind.Male, ["monsieur"] = StatedGenderKind.Male,
      ["m."] = StatedGenderKind.Male, ["homme"] = StatedGenderKind.Male,
      ["masculin"] = StatedGenderKind.Male, ["sr"] = StatedGenderKind.Male,
      ["sr."] = StatedGenderKind.Male, ["señor"] = StatedGenderKind.Male,
      ["senhor"] = StatedGenderKind.Male, ["masculino"] = StatedGenderKind.Male,
      ["hombre"] = StatedGenderKind.Male, ["homem"] = StatedGenderKind.Male,
      // diverse
      ["d"] = StatedGenderKind.Diverse, ["x"] = StatedGenderKind.Diverse,
      ["diverse"] = StatedGenderKind.Diverse, ["divers"] = StatedGenderKind.Diverse,
      ["non-binary"] = StatedGenderKind.Diverse, ["nonbinary"] = StatedGenderKind.Diverse,
      ["nb"] = StatedGenderKind.Diverse, ["mx"] = StatedGenderKind.Diverse,
      ["mx."] = StatedGenderKind.Diverse, ["inter"] = StatedGenderKind.Diverse,
    };

  // A stated word — a form or a code — read as a stated gender; anything not recognised,
  // including an empty or blank value, reads as Unknown.
  public static StatedGenderKind Parse(string? value) =>
    value is not null && Words.TryGetValue(value.Trim(), out var kind)
      ? kind
      : StatedGenderKind.Unknown;

  // A self-described pronoun set. Only the subject pronoun is read — "she/her" says she.
  // Matched as the whole first token, across languages.
  private static readonly Dictionary<string, StatedGenderKind> Pronouns =
    new(StringComparer.OrdinalIgnoreCase)
    {
      ["sie"] = StatedGenderKind.Female, ["she"] = StatedGenderKind.Female,
      ["ella"] = StatedGenderKind.Female, ["ela"] = StatedGenderKind.Female,
      ["er"] = StatedGenderKind.Male, ["he"] = StatedGenderKind.Male,
      ["il"] = StatedGenderKind.Male, ["él"] = StatedGenderKind.Male,
      ["ele"] = StatedGenderKind.Male,
      ["they"] = StatedGenderKind.Diverse,
      ["xe"] = StatedGenderKind.Diverse, ["ze"] = StatedGenderKind.Diverse,
      ["zie"] = StatedGenderKind.Diverse, ["ey"] = StatedGenderKind.Diverse,
      ["fae"] = StatedGenderKind.Diverse, ["it"] = StatedGenderKind.Diverse,
      ["any"] = StatedGenderKind.Diverse, ["dey"] = StatedGenderKind.Diverse,
      ["xier"] = StatedGenderKind.Diverse, ["sier"] = StatedGenderKind.Diverse,
      ["hen"] = StatedGenderKind.Diverse, ["es"] = StatedGenderKind.Diverse,
      ["iel"] = StatedGenderKind.Diverse, ["ielle"] = StatedGenderKind.Diverse,
      ["ille"] = StatedGenderKind.Diverse,
      ["ul"] = StatedGenderKind.Diverse, ["al"] = StatedGenderKind.Diverse,
      ["yel"] = StatedGenderKind.Diverse,
      ["ellx"] = StatedGenderKind.Diverse, ["elli"] = StatedGenderKind.Diverse,
      ["elu"] = StatedGenderKind.Diverse, ["ilu"] = StatedGenderKind.Diverse,
    };

  // The characters that end the subject pronoun in a set such as "she/her" or "they (pl)".
  private static readonly System.Buffers.SearchValues<char> PronounSeparators =
    System.Buffers.SearchValues.Create("/,;|·( ".AsSpan());

  // A stated pronoun set read by its subject pronoun. "elle" and "el" depend on the
  // language: French "elle" is female, elsewhere it is diverse; "el" is male in Spanish.
  public static StatedGenderKind ParsePronouns(string? pronouns, string? language)
  {
    // A null or blank set reads as Unknown before any splitting.
    if (string.IsNullOrWhiteSpace(pronouns))
      return StatedGenderKind.Unknown;

    var span = pronouns.AsSpan().Trim();
    var cut = span.IndexOfAny(PronounSeparators);
    // The subject is the text before the first separator, trimmed. "she / her" gives "she" and
    // "they (pl)" gives "they". A space also separates, so "non binary" gives "non".
    var subject = (cut < 0 ? span : span[..cut]).Trim().ToString();
    if (Pronouns.TryGetValue(subject, out var kind))
      return kind;

    // The language-dependent words aren't in Pronouns, so they are matched here. ToLowerInvariant
    // is needed because the switch compares case-sensitively. With no known language, "elle" reads
    // as Unknown. Outside Spanish, "el" reads as Unknown.
    return subject.ToLowerInvariant() switch
    {
      "elle" => language switch
      {
        "fr" => StatedGenderKind.Female,
        null => StatedGenderKind.Unknown,
        _ => StatedGenderKind.Diverse,
      },
      "el" when language == "es" => StatedGenderKind.Male,
      _ => StatedGenderKind.Unknown,
    };
  }

  // A stated gender from a record (a JSON object or a dictionary) by its stated fields — the
  // form-of-address fields first, then the pronoun fields — or from a plain value, read both
  // as a word and as a pronoun set. Null reads as Unknown.
  public static StatedGenderKind Of(object? value, CultureInfo culture)
  {
    var language = LanguageOf(culture);
    switch (value)
    {
      case null:
        return StatedGenderKind.Unknown;
      // Only a JSON object is read by its fields. A JSON string or number falls to the default
      // case and is read as text.
      case JsonElement { ValueKind: JsonValueKind.Object } json:
        return Either(First(json, Fields), First(json, PronounFields), language);
      case IReadOnlyDictionary<string, object?> map:
        return Either(First(map, Fields), First(map, PronounFields), language);
      case IDictionary<string, object?> dictionary:
      {
        var readOnly = new ReadOnly(dictionary);
        return Either(First(readOnly, Fields), First(readOnly, PronounFields), language);
      }
      default:
      {
        var text = Text(value, culture);
        // A plain value is tried as a word first, then as a pronoun set. "Frau" reads as Female by
        // word, and "she/her" reads as Female by pronoun.
        return Either(text, text, language);
      }
    }
  }

  // The form-of-address value decides when it reads as a stated gender; otherwise the
  // pronouns do.
  public static StatedGenderKind Either(string? gender, string? pronouns, string? language)
  {
    var fromWord = Parse(gender);
    // The word wins over the pronouns. Gender "m" with pronouns "she/her" reads as Male.
    return fromWord != StatedGenderKind.Unknown ? fromWord : ParsePronouns(pronouns, language);
  }

  // The culture's language when it is one the pronoun rules know, otherwise null.
  private static string? LanguageOf(CultureInfo culture) =>
    culture.TwoLetterISOLanguageName is "de" or "en" or "es" or "fr" or "pt"
      ? culture.TwoLetterISOLanguageName
      : null;

  // The first non-blank value among the fields, in field order, matched case-insensitively.
  private static string? First(JsonElement json, IReadOnlyList<string> fields)
  {
    foreach (var field in fields)
    {
      // The outer loop over fields makes field order, not property order, decide. Every property
      // with a matching name is tried, so a blank one moves on to the next.
      foreach (var property in json.EnumerateObject())
      {
        if (!string.Equals(property.Name, field, StringComparison.OrdinalIgnoreCase))
          continue;
        // Field values are formatted with the invariant culture. The caller's culture only formats
        // a plain value.
        var text = Text(property.Value, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(text))
          return text;
      }
    }
    return null;
  }

  // The first non-blank value among the fields, in field order: the exact key first, then
  // any key that matches case-insensitively.
  private static string? First(IReadOnlyDictionary<string, object?> map, IReadOnlyList<string> fields)
  {
    foreach (var field in fields)
    {
      // The direct lookup is tried first. If its value is blank, the scan below tries other
      // casings, and it meets the exact key again.
      if (map.TryGetValue(field, out var exact))
      {
        var text = Text(exact, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(text))
          return text;
      }

      foreach (var entry in map)
      {
        if (!string.Equals(entry.Key, field, StringComparison.OrdinalIgnoreCase))
          continue;
        var text = Text(entry.Value, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(text))
          return text;
      }
    }
    return null;
  }

  /// <summary>
  /// A JSON string is unwrapped, because its raw text would keep the quotes. Other JSON values give
  /// their raw text, so true gives "true".
  /// </summary>
  private static string? Text(object? value, CultureInfo culture) => value switch
  {
    null => null,
    string text => text,
    JsonElement { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => null,
    JsonElement { ValueKind: JsonValueKind.String } json => json.GetString(),
    JsonElement json => json.GetRawText(),
    IFormattable formattable => formattable.ToString(null, culture),
    _ => value.ToString(),
  };
}
