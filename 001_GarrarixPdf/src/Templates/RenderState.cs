using System.Globalization;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// The state one render shares between its scopes and the renderer: the options and culture, the budgets the limits
/// meter, the pictures decoded so far and what the caller asked to have recorded.
/// </summary>
internal sealed class RenderState(TemplateOptions options, CultureInfo culture)
{
    /// <summary>The options the template was rendered with.</summary>
    public TemplateOptions Options { get; } = options;

    /// <summary>The culture every value is formatted in; the template's <c>lang</c> may set it.</summary>
    public CultureInfo Culture { get; set; } = culture;

    /// <summary>True when a value the data does not supply renders as a placeholder naming its path.</summary>
    public bool Placeholders => Options.MissingValues == MissingValueMode.PlaceholderSubstitution;

    /// <summary>The map the elements are recorded into, or null when nothing is recorded.</summary>
    public TemplateSourceMap? SourceMap { get; init; }

    /// <summary>Resources fetched before the render, by reference.</summary>
    public IReadOnlyDictionary<string, FetchedResource>? Fetched { get; init; }

    /// <summary>When set, the render only collects the references bound sources ask for into this set.</summary>
    public HashSet<string>? Wanted { get; init; }

    /// <summary>Whether the render is an invoice's view copy, which is converted to PDF/UA-1 and PDF/A-3a.</summary>
    public bool ViewCopy { get; init; }

    /// <summary>The texts drawn, each with its source position, or null when no text is recorded.</summary>
    public List<(SourcePos Pos, string Text)>? Texts { get; set; }

    /// <summary>The loop iterations run so far, against <see cref="TemplateLimits.MaxLoopIterations"/>.</summary>
    public int LoopIterations { get; set; }

    /// <summary>The elements and text nodes rendered so far, against <see cref="TemplateLimits.MaxRenderedNodes"/>.</summary>
    public int RenderedNodes { get; set; }

    /// <summary>The characters of markup custom elements returned so far, against
    /// <see cref="TemplateLimits.MaxExpandedCharacters"/>.</summary>
    public int MarkupCharacters { get; set; }

    /// <summary>The pictures decoded in this render, by their source.</summary>
    public Dictionary<string, DecodedPicture> Pictures { get; } = new(StringComparer.Ordinal);

    /// <summary>Records a drawn text at its position when texts are recorded.</summary>
    public void NoteText(SourcePos pos, string text)
    {
        if (Texts is not null && !string.IsNullOrEmpty(text))
            Texts.Add((pos, text));
    }
}
