using System.Text;
using Garrarix.Pdf.Designer.Editing;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The rename quick fix for a misspelt attribute: the value moves to the new name as one undoable step.</summary>
public sealed class TemplateEditorQuickFixTests
{
    [Fact]
    public void RenameAttributeKeepsTheValueAndUndoes()
    {
        const string source = "<document>\n  <p algn=\"center\">Hello</p>\n</document>";
        var editor = new TemplateEditor(Encoding.UTF8.GetBytes(source));
        var p = editor.Document.Root!.Elements().First();

        var result = editor.RenameAttribute(TemplateEditor.PositionOf(p), "algn", "align");

        Assert.NotNull(result);
        var renamed = editor.Document.Root!.Elements().First();
        Assert.Null(renamed.GetAttribute("algn"));
        Assert.Equal("center", renamed.GetAttribute("align"));
        Assert.True(editor.CanUndo);
        Assert.Null(editor.RenameAttribute(TemplateEditor.PositionOf(renamed), "algn", "align"));
    }

    [Fact]
    public void TwoClassFixesFromOneListBothStay()
    {
        const string source = "<document>\n  <styles><class name=\"alpha\"/><class name=\"beta\"/></styles>\n  <flow><text class=\"alphx betx\">Hello</text></flow>\n</document>";
        var editor = new TemplateEditor(Encoding.UTF8.GetBytes(source));
        var problem = new Garrarix.Pdf.Designer.Services.PreviewDiagnostic(
            Garrarix.Pdf.Designer.Services.PreviewSeverity.Error, "AXT0107", "Unknown class", 3, 10);

        var fixes = QuickFixes.For(editor.Document, problem);
        fixes.Single(f => f.Title == "Change the class 'alphx' to 'alpha'").Apply(editor);
        fixes.Single(f => f.Title == "Change the class 'betx' to 'beta'").Apply(editor);

        Assert.Contains("<text class=\"alpha beta\">Hello</text>", editor.Text);
    }
}
