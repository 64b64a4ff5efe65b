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
}
