using System.Globalization;

using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>A run of text whose text changes from one page to the next, or settles as the layout settles.</summary>
/// <remarks>Each field is a <see cref="TextSpan"/> like any other; the engine resolves each kind when it draws
/// it.</remarks>
public static class Field
{
    /// <summary>The page number as it is printed. See <see cref="FieldKind.PageNumber"/>.</summary>
    /// <param name="style">How the number is built; <see langword="null"/> is <see cref="NumberStyle.Arabic"/>.</param>
    /// <param name="reserve">Text whose width is reserved for the field.</param>
    public static TextSpan PageNumber(NumberStyle? style = null, string? reserve = null)
        => Make(new FieldSpec(FieldKind.PageNumber, nameof(PageNumber))
        {
            Style = Check(style),
            Reserve = reserve
        });

    /// <summary>The ordinal of the page in the document. See <see cref="FieldKind.PhysicalPageNumber"/>.</summary>
    public static TextSpan PhysicalPageNumber(string? reserve = null)
        => Make(new FieldSpec(FieldKind.PhysicalPageNumber, nameof(PhysicalPageNumber))
        {
            Reserve = reserve
        });

    /// <summary>The number of pages in the whole document. See <see cref="FieldKind.PageCount"/>.</summary>
    public static TextSpan PageCount(string? reserve = null)
        => Make(new FieldSpec(FieldKind.PageCount, nameof(PageCount))
        {
            Reserve = reserve
        });

    /// <summary>The printed page number as it is written. See <see cref="FieldKind.PageLabel"/>.</summary>
    public static TextSpan PageLabel(string? reserve = null)
        => Make(new FieldSpec(FieldKind.PageLabel, nameof(PageLabel))
        {
            Reserve = reserve
        });

    /// <summary>The page number within the part of the document the run is laid out in. See
    /// <see cref="FieldKind.SectionPageNumber"/>.</summary>
    public static TextSpan SectionPageNumber(NumberStyle? style = null, string? reserve = null)
        => Make(new FieldSpec(FieldKind.SectionPageNumber, nameof(SectionPageNumber))
        {
            Style = Check(style),
            Reserve = reserve
        });

    /// <summary>The number of pages in the part the run is laid out in. See
    /// <see cref="FieldKind.SectionPageCount"/>.</summary>
    public static TextSpan SectionPageCount(string? reserve = null)
        => Make(new FieldSpec(FieldKind.SectionPageCount, nameof(SectionPageCount))
        {
            Reserve = reserve
        });

    /// <summary>The number of the first page of the part the run is laid out in. See
    /// <see cref="FieldKind.SectionFirstPage"/>.</summary>
    public static TextSpan SectionFirstPage(string? reserve = null)
        => Make(new FieldSpec(FieldKind.SectionFirstPage, nameof(SectionFirstPage))
        {
            Reserve = reserve
        });

    /// <summary>The printed number of the last page of the part the run is laid out in. See
    /// <see cref="FieldKind.SectionLastPage"/>.</summary>
    public static TextSpan SectionLastPage(string? reserve = null)
        => Make(new FieldSpec(FieldKind.SectionLastPage, nameof(SectionLastPage))
        {
            Reserve = reserve
        });

    /// <summary>The number of the page the element <paramref name="element"/> starts on. See
    /// <see cref="FieldKind.PageOf"/>.</summary>
    public static TextSpan PageOf(ElementRef element, string? reserve = null)
        => Make(new FieldSpec(FieldKind.PageOf, $"PageOf({Target(element)})")
        {
            Target = element,
            Reserve = reserve
        });

    /// <summary>The number of the page the element <paramref name="element"/> ends on. See
    /// <see cref="FieldKind.LastPageOf"/>.</summary>
    public static TextSpan LastPageOf(ElementRef element, string? reserve = null)
        => Make(new FieldSpec(FieldKind.LastPageOf, $"LastPageOf({Target(element)})")
        {
            Target = element,
            Reserve = reserve
        });

    /// <summary>The label the heading will number itself with. See <see cref="FieldKind.NumberOf"/>.</summary>
    public static TextSpan NumberOf(ElementRef element)
        => Make(new FieldSpec(FieldKind.NumberOf, $"NumberOf({Target(element)})")
        {
            Target = element
        });

    /// <summary>The heading's number and its title. See <see cref="FieldKind.Reference"/>.</summary>
    public static TextSpan Reference(ElementRef element)
        => Make(new FieldSpec(FieldKind.Reference, $"Reference({Target(element)})")
        {
            Target = element
        });

    /// <summary>The heading's plain title, without its label. See <see cref="FieldKind.TitleOf"/>.</summary>
    public static TextSpan TitleOf(ElementRef element)
        => Make(new FieldSpec(FieldKind.TitleOf, $"TitleOf({Target(element)})")
        {
            Target = element
        });

    /// <summary>The most recent heading of <paramref name="level"/> on the page, in a running head. See
    /// <see cref="FieldKind.RunningHeading"/>.</summary>
    public static TextSpan RunningHeading(int level = 1, bool number = true)
    {
        // Levels run from 1 to 6 inclusive. RunningHeading(0) and RunningHeading(7) throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(level, 1, nameof(level));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(level, 6, nameof(level));

        // The name carries only the level, not the number flag. RunningHeading(2, true) and
        // RunningHeading(2, false) are both spelled "RunningHeading(2)".
        return Make(new FieldSpec(FieldKind.RunningHeading, $"RunningHeading({level})")
        {
            Level = level,
            WithNumber = number
        });
    }

    /// <summary>Marks the page with <paramref name="value"/> under <paramref name="key"/>. See
    /// <see cref="FieldKind.Mark"/>.</summary>
    /// <param name="value">What the page is marked with. It may be empty.</param>
    public static TextSpan Mark(string key, string value)
    {
        // Only null is refused. An empty value is a valid mark.
        ArgumentNullException.ThrowIfNull(value);

        // Key(key) also validates the key: a null, empty or blank key throws while the name is
        // being built, before any spec exists. Value is checked first, so a null value is reported
        // before a bad key.
        return Make(new FieldSpec(FieldKind.Mark, $"Mark({Key(key)})")
        {
            Key = key,
            Text = value
        });
    }

    /// <summary>The first value given to <paramref name="key"/> on the run's page. See
    /// <see cref="FieldKind.FirstMark"/>.</summary>
    public static TextSpan FirstMark(string key)
        => Make(new FieldSpec(FieldKind.FirstMark, $"FirstMark({Key(key)})")
        {
            Key = key
        });

    /// <summary>The last value given to <paramref name="key"/> on the run's page. See
    /// <see cref="FieldKind.LastMark"/>.</summary>
    public static TextSpan LastMark(string key)
        => Make(new FieldSpec(FieldKind.LastMark, $"LastMark({Key(key)})")
        {
            Key = key
        });

    /// <summary>Adds <paramref name="value"/> to the tally for <paramref name="key"/> on the page. See
    /// <see cref="FieldKind.Tally"/>.</summary>
    public static TextSpan Tally(string key, decimal value)
        => Make(new FieldSpec(FieldKind.Tally, $"Tally({Key(key)})")
        {
            Key = key,
            Amount = value
        });

    /// <summary>The sum of <paramref name="key"/>'s tallies on the page. See <see cref="FieldKind.PageSum"/>.</summary>
    public static TextSpan PageSum(string key)
        => Make(new FieldSpec(FieldKind.PageSum, $"PageSum({Key(key)})")
        {
            Key = key
        });

    /// <summary>The sum of <paramref name="key"/>'s tallies carried over. See
    /// <see cref="FieldKind.CarriedSum"/>.</summary>
    public static TextSpan CarriedSum(string key)
        => Make(new FieldSpec(FieldKind.CarriedSum, $"CarriedSum({Key(key)})")
        {
            Key = key
        });

    /// <summary>The running sum of <paramref name="key"/>'s tallies. See <see cref="FieldKind.RunningSum"/>.</summary>
    public static TextSpan RunningSum(string key)
        => Make(new FieldSpec(FieldKind.RunningSum, $"RunningSum({Key(key)})")
        {
            Key = key
        });

    /// <summary>The sum of <paramref name="key"/>'s tallies over the whole document. See <see cref="FieldKind.Sum"/>.</summary>
    public static TextSpan Sum(string key)
        => Make(new FieldSpec(FieldKind.Sum, $"Sum({Key(key)})")
        {
            Key = key
        });

    /// <summary>The words in <paramref name="scope"/>. See <see cref="FieldKind.WordCount"/>.</summary>
    public static TextSpan WordCount(ElementRef? scope = null)
        => Make(new FieldSpec(FieldKind.WordCount, scope is null ? nameof(WordCount) : $"WordCount({scope})")
        {
            Target = scope
        });

    /// <summary>The characters in <paramref name="scope"/>. See <see cref="FieldKind.CharacterCount"/>.</summary>
    /// <param name="spaces">Whether the spaces count.</param>
    public static TextSpan CharacterCount(ElementRef? scope = null, bool spaces = true)
        => Make(new FieldSpec(FieldKind.CharacterCount, scope is null ? nameof(CharacterCount) : $"CharacterCount({scope})")
        {
            Target = scope,
            WithSpaces = spaces
        });

    /// <summary>The reading time of <paramref name="scope"/> at <paramref name="wordsPerMinute"/>. See
    /// <see cref="FieldKind.ReadingTime"/>.</summary>
    public static TextSpan ReadingTime(ElementRef? scope = null, int wordsPerMinute = 200)
    {
        // The rate must be at least 1 word a minute. Zero and negatives throw.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(wordsPerMinute);

        return Make(new FieldSpec(FieldKind.ReadingTime, scope is null ? nameof(ReadingTime) : $"ReadingTime({scope})")
        {
            Target = scope,
            WordsPerMinute = wordsPerMinute
        });
    }

    /// <summary>The words in the part the field is laid out in. See <see cref="FieldKind.WordCount"/>.</summary>
    public static TextSpan SectionWordCount()
        => Make(new FieldSpec(FieldKind.WordCount, nameof(SectionWordCount)) { InPart = true });

    /// <summary>The characters in the part the field is laid out in. See
    /// <see cref="FieldKind.CharacterCount"/>.</summary>
    public static TextSpan SectionCharacterCount(bool spaces = true)
        => Make(new FieldSpec(FieldKind.CharacterCount, nameof(SectionCharacterCount)) { InPart = true, WithSpaces = spaces });

    /// <summary>The reading time of the part the field is laid out in. See <see cref="FieldKind.ReadingTime"/>.</summary>
    public static TextSpan SectionReadingTime(int wordsPerMinute = 200)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(wordsPerMinute);

        // This is the same kind as ReadingTime, with InPart set and no target.
        return Make(new FieldSpec(FieldKind.ReadingTime, nameof(SectionReadingTime)) { InPart = true, WordsPerMinute = wordsPerMinute });
    }

    /// <summary>The date as text under <paramref name="format"/>. See <see cref="FieldKind.Date"/>.</summary>
    public static TextSpan Date(string? format = null)
        => Make(new FieldSpec(FieldKind.Date, nameof(Date)) { Format = format });

    /// <summary>The document's title. See <see cref="FieldKind.Metadata"/>.</summary>
    public static TextSpan Title() => Metadata(nameof(Title));

    /// <summary>The document's author. See <see cref="FieldKind.Metadata"/>.</summary>
    public static TextSpan Author() => Metadata(nameof(Author));

    /// <summary>The document information entry <paramref name="key"/>. See <see cref="FieldKind.Metadata"/>.</summary>
    public static TextSpan Metadata(string key)
        => Make(new FieldSpec(FieldKind.Metadata, $"Metadata({Key(key)})") { Key = key });

    /// <summary>Text computed from the page: <paramref name="compute"/> takes the page's information and returns
    /// what the run is.</summary>
    /// <param name="name">The field's name, used when describing it.</param>
    public static TextSpan Computed(string name, Func<FieldContext, string> compute)
    {
        // A blank or whitespace-only name is refused because it would leave the description as
        // "Computed('')".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(compute);

        // Compute is only stored here. It runs later, once per page the field is written on.
        return Make(new FieldSpec(FieldKind.Computed, $"Computed('{name}')") { Compute = compute });
    }

    /// <summary>Packages a field as a run.</summary>
    private static TextSpan Make(FieldSpec field) => new(string.Empty, null, field, null, null);

    /// <summary>Rejects a style that is not a defined <see cref="NumberStyle"/>.</summary>
    private static NumberStyle? Check(NumberStyle? style)
    {
        // Null passes through unchanged and is read as Arabic. A cast value such as
        // (NumberStyle)99 is not defined and is refused.
        if (style is { } value && !Enum.IsDefined(value))
        {
            throw new ArgumentOutOfRangeException(nameof(style), value, "Unknown number style.");
        }

        return style;
    }

    /// <summary>The element as the field's name spells it.</summary>
    private static string Target(ElementRef element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // The null-forgiving mark only quiets the compiler. Whatever ToString returns goes into
        // the name unchecked.
        return element.ToString()!;
    }

    /// <summary>The key as the field's name spells it: quoted.</summary>
    private static string Key(string key)
    {
        // Every keyed field goes through here, so none of them accepts a blank key.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // For example, Key("total") gives "'total'", so PageSum("total") is spelled
        // "PageSum('total')".
        return $"'{key}'";
    }
}

/// <summary>What a field is offered when it is written out for a page.</summary>
public sealed class FieldContext
{
    /// <summary>
    /// Only the engine's assembly can build a context. The values are stored exactly as given.
    /// </summary>
    internal FieldContext(PageInfo page, LayoutResult layout, CultureInfo culture, int wordCount)
    {
        Page = page;
        Layout = layout;
        Culture = culture;
        WordCount = wordCount;
    }

    /// <summary>The page the field is written out on.</summary>
    public PageInfo Page { get; }

    /// <summary>The layout the field belongs to.</summary>
    public LayoutResult Layout { get; }

    /// <summary>The layout's culture.</summary>
    public CultureInfo Culture { get; }

    /// <summary>The number of words recorded on the page.</summary>
    public int WordCount { get; }
}

/// <summary>A layout whose fields would not settle.</summary>
public sealed class LayoutFieldException : InvalidOperationException
{
    /// <summary>The fields involved in the failure, spelled as the runs are. Empty when none is known.</summary>
    public IReadOnlyList<string> Fields { get; init; } = [];

    /// <inheritdoc />
    public LayoutFieldException() : base("Field values do not settle.")
    {
    }

    /// <inheritdoc />
    public LayoutFieldException(string message) : base(message)
    {
    }

    /// <inheritdoc />
    public LayoutFieldException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
