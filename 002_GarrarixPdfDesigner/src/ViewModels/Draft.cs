namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The unsaved edits of a template, kept so a later start can offer to restore them.</summary>
/// <param name="Name">The template's file name.</param>
/// <param name="Source">The template's source text as it was edited.</param>
public sealed record Draft(string Name, string Source)
{
    /// <summary>When the draft was kept.</summary>
    public DateTimeOffset SavedAt { get; init; }

    /// <summary>The library template the document was started from, or null.</summary>
    public string? TemplateId { get; init; }
}
