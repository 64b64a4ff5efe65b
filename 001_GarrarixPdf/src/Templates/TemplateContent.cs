using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A checked template as content unit: the pages' header and footer, or a fragment the
/// calling code puts into a page as an <see cref="IBlock" /> – same presentation, same pipeline,
/// same stylesheet, same diagnostics.
/// </summary>
public sealed class TemplateContent : IBlock
{
    /// <summary>The content without markup – nothing is painted where none is needed.</summary>
    public static TemplateContent Empty { get; } = new(null);

    private readonly Action<IContent>? _build;

    /// <summary>
    /// A null build marks empty content; Empty is the one shared instance made this way.
    /// </summary>
    internal TemplateContent(Action<IContent>? build) => _build = build;

    public bool IsEmpty => _build == null;

    public void Build(IContent content)
    {
        // The argument is checked even for empty content, so a null content fails the same way in
        // both cases.
        ArgumentNullException.ThrowIfNull(content);
        _build?.Invoke(content);
    }
}
