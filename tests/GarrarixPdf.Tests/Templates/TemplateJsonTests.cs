using System.Text.Json;
using System.Xml.Linq;
using Garrarix.Pdf.Templates;
using XElement = System.Xml.Linq.XElement;
using XText = System.Xml.Linq.XText;

namespace GarrarixPdf.Tests.Templates;

public class TemplateJsonTests
{
    private const string Axt = """
        <document xmlns="urn:garrarix:pdf:template:1" xmlns:t="urn:garrarix:pdf:i18n" model="Invoice" title="Invoice {number}">
          <flow>
            <text t:key="time:total" size="12pt">Total: <strong>{total | number:'0.00'}</strong> &amp; tax</text>
            <for each="line in lines"><text>{line.name}</text></for>
          </flow>
        </document>
        """;

    [Fact]
    public void AxtToJsonAndBackKeepsEveryElementAttributeAndText()
    {
        var json = TemplateJson.FromAxt(Axt);
        using (var document = JsonDocument.Parse(json))
        {
            var root = document.RootElement.GetProperty("document");
            Assert.Equal("Invoice", root.GetProperty("model").GetString());
            Assert.Equal(JsonValueKind.Array, root.GetProperty("$content").ValueKind);
        }

        var back = XDocument.Parse(TemplateJson.ToAxt(json));
        var original = XDocument.Parse(Axt);
        Assert.True(XNode.DeepEquals(Normalize(original.Root!), Normalize(back.Root!)), back.ToString());
    }

    [Theory]
    [InlineData("[1, 2]")]
    [InlineData("{\"a\": {}, \"b\": {}}")]
    [InlineData("{\"document\": {\"$content\": [42]}}")]
    [InlineData("{ not json")]
    public void JsonThatIsNotATemplateIsRefused(string json) =>
        Assert.Throws<FormatException>(() => TemplateJson.ToAxt(json));

    // Whitespace-only text between elements is layout, not content.
    private static XElement Normalize(XElement element) => new(element.Name,
        element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()),
        element.Nodes().Where(n => n is not XText t || !string.IsNullOrWhiteSpace(t.Value))
            .Select(n => n is XElement e ? Normalize(e) : n));
}
