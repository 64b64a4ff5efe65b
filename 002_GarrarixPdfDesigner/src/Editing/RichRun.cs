namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// One contiguous slice of text that shares a single <see cref="RunFormat"/>. A paragraph (`.Pdf`
/// text part) is normally a list of these; consecutive runs with the same format are the same
/// `TextRun` on a page. Pure data — no Avalonia types — so the conversion logic is testable headless.
/// </summary>
public sealed record RichRun(string Text, RunFormat Format)
{
    /// <summary>
    /// When set, the document's literal `&lt;Bind …/&gt;` source. A run that came from a `&lt;Bind&gt;`
    /// part cannot round-trip on <c>Text</c> alone, so this markup is kept alongside it.
    /// <see langword="null"/> for ordinary visible text.
    /// </summary>
    public string? Markup { get; init; }

    /// <summary><see langword="true"/> when this run is a part of a `&lt;Bind&gt;` directive (<see cref="Markup"/> is set).</summary>
    public bool IsPart => Markup != null;
}
