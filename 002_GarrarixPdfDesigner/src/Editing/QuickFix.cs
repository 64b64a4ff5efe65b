namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// One way to fix a problem with an element, described the way the user says it.
/// </summary>
public sealed class QuickFix
{
    private readonly Func<TemplateEditor, EditResult> apply;

    internal QuickFix(string title, Func<TemplateEditor, EditResult> apply)
    {
        Title = title;
        this.apply = apply;
    }

    /// <summary>What the menu shows.</summary>
    public string Title { get; }

    /// <summary>
    /// Each call runs the stored edit again against the given editor.
    /// </summary>
    public EditResult Apply(TemplateEditor editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        return apply(editor);
    }

    /// <summary>
    /// List controls that fall back to ToString show the title.
    /// </summary>
    public override string ToString() => Title;
}
