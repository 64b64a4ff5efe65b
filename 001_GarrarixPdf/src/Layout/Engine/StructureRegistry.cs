using System.Globalization;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A parsed numbering format.</summary>
internal sealed class NumberFormat
{
    /// <summary>The deepest counter level the format places, or 0 when it places none.</summary>
    public int MaxLevel
    {
        get
        {
            // Literal parts sit at level 0, so they never raise the result.
            int deepest = 0;
            for (int i = 0; i < _parts.Count; i++)
            {
                if (_parts[i].Level > deepest)
                {
                    deepest = _parts[i].Level;
                }
            }

            return deepest;
        }
    }

    /// <summary>The format's source text.</summary>
    public string Source { get; }

    private readonly List<(string? Text, int Level, NumberStyle? Style)> _parts;

    private NumberFormat(string source, List<(string? Text, int Level, NumberStyle? Style)> parts)
    {
        this._parts = parts;
        this.Source = source;
    }

    /// <summary>Reads a format string.</summary>
    /// <param name="format">The format: literal text, the doubled braces <c>{{</c> and <c>}}</c>
    /// for a literal brace, and place markers such as <c>{1}</c> for a counter. A marker may name a
    /// style: <c>{2:A}</c>.</param>
    /// <param name="maxLevel">The highest counter a marker may name.</param>
    /// <param name="parameter">The argument the error names.</param>
    public static NumberFormat Parse(string format, int maxLevel, string parameter)
    {
        // An empty format yields no parts and writes as an empty string.
        ArgumentNullException.ThrowIfNull(format, parameter);
        var parts = new List<(string?, int, NumberStyle?)>();
        var text = new System.Text.StringBuilder();

        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            // Doubled braces are checked before the single-brace cases, otherwise "{{" would start
            // a marker and "}}" would throw.
            if (c == '{' && i + 1 < format.Length && format[i + 1] == '{')
            {
                text.Append('{');
                i++;
                continue;
            }

            if (c == '}' && i + 1 < format.Length && format[i + 1] == '}')
            {
                text.Append('}');
                i++;
                continue;
            }

            if (c == '}')
            {
                throw new ArgumentException(
                    $"The numbering format \"{format}\" has a '}}' without '{{'; write '}}}}' for a literal brace.", parameter);
            }

            if (c != '{')
            {
                text.Append(c);
                continue;
            }

            // The marker ends at the first closing brace, so a marker's spec can never hold a
            // brace.
            int end = format.IndexOf('}', i + 1);
            if (end < 0)
            {
                throw new ArgumentException(
                    $"The numbering format \"{format}\" has a '{{' without '}}'; write '{{{{' for a literal brace.", parameter);
            }

            var spec = format.AsSpan(i + 1, end - i - 1);
            int colon = spec.IndexOf(':');
            var digit = colon < 0 ? spec : spec[..colon];
            // NumberStyles.None rejects signs and white space, and an empty marker "{}" fails to
            // parse, so both reach this error.
            if (!int.TryParse(digit, NumberStyles.None, CultureInfo.InvariantCulture, out int level)
                || level < 1 || level > maxLevel)
            {
                throw new ArgumentException(
                    $"The numbering format \"{format}\" names the counter {{{digit}}}; use {{1}} to {{{maxLevel}}} here.", parameter);
            }

            NumberStyle? style = null;
            if (colon >= 0)
            {
                var name = spec[(colon + 1)..];
                style = name switch
                {
                    _ when name.SequenceEqual("1") => NumberStyle.Arabic,
                    _ when name.SequenceEqual("i") => NumberStyle.LowerRoman,
                    _ when name.SequenceEqual("I") => NumberStyle.UpperRoman,
                    _ when name.SequenceEqual("a") => NumberStyle.LowerLetter,
                    _ when name.SequenceEqual("A") => NumberStyle.UpperLetter,
                    _ => throw new ArgumentException(
                        $"The numbering format \"{format}\" asks for the style '{name.ToString()}'; use 1, i, I, a or A.", parameter),
                };
            }

            // Pending literal text is flushed before the marker so the parts keep the source
            // order, and consecutive literal characters share one part.
            if (text.Length > 0)
            {
                parts.Add((text.ToString(), 0, null));
                text.Clear();
            }
            // Markers always carry a level of at least 1, while literal parts use 0, which is why
            // MaxLevel is 0 for a format without markers.
            parts.Add((null, level, style));
            i = end;
        }

        if (text.Length > 0)
        {
            parts.Add((text.ToString(), 0, null));
        }

        return new NumberFormat(format, parts);
    }

    /// <summary>Writes the format with the counters filled in.</summary>
    /// <param name="counters">The counter values, indexed by level.</param>
    /// <param name="styles">The style each slot falls back to where the format states none.</param>
    public string Write(int[] counters, NumberStyle[] styles)
    {
        var result = new System.Text.StringBuilder();
        foreach (var (literal, level, style) in _parts)
        {
            // Only literal parts have text, so a marker takes its own style or falls back to the
            // slot's style; counters and styles must have more than MaxLevel entries.
            result.Append(literal ?? (style ?? styles[level]).Format(counters[level]));
        }
        return result.ToString();
    }
}

/// <summary>How a document numbers itself: the heading, appendix and caption numbers and the
/// separator.</summary>
internal sealed class NumberingSpec
{
    /// <summary>The format of each level, indexed from 1.</summary>
    public NumberFormat?[] Formats { get; } = new NumberFormat?[7];

    /// <summary>The style of each level, indexed from 1.</summary>
    public NumberStyle[] Styles { get; } = new NumberStyle[7];

    /// <summary>The format of an appendix heading's number, or <see langword="null"/> when none was set.</summary>
    public NumberFormat? AppendixFormat { get; set; }

    /// <summary>The style of an appendix's letter.</summary>
    public NumberStyle AppendixStyle { get; set; } = NumberStyle.UpperLetter;

    /// <summary>The separator the numbering uses.</summary>
    public string Separator { get; set; } = " ";

    /// <summary>The label, whether the count starts again per chapter, and the mark after the number,
    /// by the kind of caption.</summary>
    public Dictionary<CaptionKind, (string? Label, bool PerChapter, string Separator)> Captions { get; } = new();

    /// <summary>Whether the numbering starts again per section.</summary>
    public bool RestartPerSection { get; set; }
}

/// <inheritdoc cref="INumbering"/>
internal sealed class NumberingBuilder : INumbering
{
    private NumberingSpec _spec;

    public NumberingBuilder(NumberingSpec spec)
    {
        _spec = spec;
    }

    /// <inheritdoc/>
    public INumbering Headings(params string[] formats)
    {
        ArgumentNullException.ThrowIfNull(formats);
        if (formats.Length > 6)
        {
            throw new ArgumentException(
                $"Headings have six levels, so at most six formats; {formats.Length} were given.", nameof(formats));
        }
        for (int level = 1; level <= 6; level++)
        {
            // The level doubles as the limit, so the format for level 3 may name {1} to {3}, as in
            // "{1}.{2}.{3}"; levels past the formats given are cleared, and an empty call clears
            // all six.
            _spec.Formats[level] = level <= formats.Length ? NumberFormat.Parse(formats[level - 1], level, nameof(formats)) : null;
        }
        return this;
    }

    /// <inheritdoc/>
    public INumbering Level(int level, string format, NumberStyle style = NumberStyle.Arabic)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(level, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(level, 6);
        // A null format clears this level's format, but the style is still set.
        _spec.Formats[level] = format == null ? null : NumberFormat.Parse(format, level, nameof(format));
        _spec.Styles[level] = ContentBuilder.Defined(style, nameof(style));
        return this;
    }

    /// <inheritdoc/>
    public INumbering Appendix(string format = "{1}", NumberStyle style = NumberStyle.UpperLetter)
    {
        // An appendix number can name only {1}.
        _spec.AppendixFormat = NumberFormat.Parse(format, 1, nameof(format));
        _spec.AppendixStyle = ContentBuilder.Defined(style, nameof(style));
        return this;
    }

    /// <inheritdoc/>
    public INumbering Separator(string separator)
    {
        ArgumentNullException.ThrowIfNull(separator);
        _spec.Separator = separator;
        return this;
    }

    /// <inheritdoc/>
    public INumbering Caption(CaptionKind kind, string? label = null, bool perChapter = false, string separator = ": ")
    {
        ContentBuilder.Defined(kind, nameof(kind));
        ArgumentNullException.ThrowIfNull(separator);
        // A later call for the same kind replaces the earlier setting.
        _spec.Captions[kind] = (label, perChapter, separator);
        return this;
    }

    /// <inheritdoc/>
    public INumbering RestartPerSection(bool restart = true)
    {
        _spec.RestartPerSection = restart;
        return this;
    }
}

internal sealed class StructureEntry
{
    public StructureEntry(EntryKind kind, TextNode node, int level)
    {
        Kind = kind;
        this.Node = node;
        Level = level;
        Prefix = string.Empty;
        ListNumber = string.Empty;
        Title = string.Empty;
        TocTitle = string.Empty;
        InToc = true;
        Chapter = -1;
    }

    public EntryKind Kind { get; }
    public TextNode Node { get; }
    public int Level { get; }
    public CaptionKind Caption { get; init; }
    public string Number { get; init; }

    /// <summary>The text in front of the entry's own number.</summary>
    public string Prefix { get; init; }

    /// <summary>The whole number a list of entries shows.</summary>
    public string ListNumber { get; init; }

    /// <summary>The title the registry shows for the entry.</summary>
    public string Title { get; init; }

    /// <summary>The title the table of contents shows.</summary>
    public string TocTitle { get; init; }

    /// <summary>Whether the entry is shown in the table of contents.</summary>
    public bool InToc { get; init; }

    /// <summary>The chapter the entry is under, or -1 for an entry in no chapter.</summary>
    public int Chapter { get; init; }

    public int Index { get; init; }
}

/// <summary>An index entry: the term and, for a subentry, the term it is listed under.</summary>
internal readonly record struct IndexKey(string Term, string Sub);

internal readonly record struct TextCounts(int Words, int Characters, int CharactersWithoutSpaces)
{
    /// <summary>The sum of two counts.</summary>
    public static TextCounts operator +(TextCounts a, TextCounts b) =>
        new(a.Words + b.Words, a.Characters + b.Characters, a.CharactersWithoutSpaces + b.CharactersWithoutSpaces);

    /// <summary>The words, the characters and the characters outside any white space of a text: a word
    /// is a run of letters, figures, connecting dashes and apostrophes.</summary>
    public static TextCounts Of(string text)
    {
        int words = 0;
        int charactersWithoutSpaces = 0;
        int charactersWithSpaces = 0;
        bool inWord = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // The low half of a surrogate pair is skipped and keeps the in-word state of its high
            // half, so a pair counts as one character and stays within the same word.
            if (char.IsLowSurrogate(c))
            {
                continue;
            }

            // Control characters are left out of both character counts but still end a word.
            if (!char.IsControl(c))
            {
                charactersWithSpaces++;
                if (!char.IsWhiteSpace(c))
                {
                    charactersWithoutSpaces++;
                }
            }

            bool wordChar = char.IsLetterOrDigit(c) || char.IsHighSurrogate(c);
            // A dash or apostrophe joins a word only inside one and only before a letter or digit,
            // so "It's a well-known fact." gives 4 words, 23 characters and 20 without spaces,
            // while "'tis" and "end-" do not take their marks into the word.
            if (!wordChar && inWord && c is '-' or '\'' or '’' && i + 1 < text.Length && char.IsLetterOrDigit(text[i + 1]))
            {
                wordChar = true;
            }
            if (wordChar && !inWord)
            {
                words++;
            }

            inWord = wordChar;
        }

        return new TextCounts(words, charactersWithSpaces, charactersWithoutSpaces);
    }
}
