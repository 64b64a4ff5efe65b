using System.Text.Json;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The templates the start page and the toolbox read from the designer's resources: each one reads as AXT,
/// with the root its reader asks for, and each data file as JSON.</summary>
public sealed class EmbeddedTemplateTests
{
    private static readonly System.Reflection.Assembly Designer = typeof(OpenedFile).Assembly;

    private static string Read(string resource)
    {
        using var stream = Designer.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("No resource " + resource);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static TheoryData<string> Documents()
    {
        var names = new TheoryData<string>();
        foreach (var id in new[] { "letter", "invoice", "label-sheet", "report" })
            names.Add("Starters/" + id + ".axt");
        foreach (var id in new[] { "letter-din5008", "letter-us", "letter-swiss", "serial-letter", "receipt", "data-sheet", "technical-manual", "resume", "financial-statement" })
            names.Add("Samples/" + id + ".axt");
        return names;
    }

    [Theory]
    [MemberData(nameof(Documents))]
    public void Every_starter_and_sample_is_a_template_document(string resource)
    {
        var root = AxtDocument.Parse(Read(resource)).Root;

        Assert.Equal("document", root.LocalName);
        Assert.Equal("urn:garrarix:pdf:template:1", root.NamespaceUri);
    }

    [Fact]
    public void Every_building_block_has_a_block_root_with_markup()
    {
        string[] ids = ["heading-paragraph", "two-columns", "address-window", "letterhead", "item-table",
            "signature-line", "page-footer", "image-caption", "page-number", "date",
            "document-title", "logo", "running-heading", "header-line"];
        foreach (var id in ids)
        {
            var root = AxtDocument.Parse(Read("Blocks/" + id + ".axt")).Root;
            Assert.Equal("block", root.LocalName);
            Assert.NotEmpty(root.Elements());
        }
    }

    [Fact]
    public void Every_data_file_is_json()
    {
        foreach (var resource in Designer.GetManifestResourceNames().Where(n => n.EndsWith(".json", StringComparison.Ordinal)))
        {
            using var data = JsonDocument.Parse(Read(resource));
            Assert.Equal(JsonValueKind.Object, data.RootElement.ValueKind);
        }
    }
}
