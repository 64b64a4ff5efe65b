using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Css;

namespace GarrarixPdf.Tests.Templates;

public class CssSyntaxTests
{
    private const string Sheet = """
        @import url("base.css") print;
        @font-face { font-family: "Brand"; src: url(brand.ttf); }
        @page :first { size: A4; margin: 2cm !important; }
        /* a comment */
        @media print { .note > p:first-child, h1 { color: #c00; } }
        table tr:nth-child(2n+1) td[data-kind^="sum"] { font-weight: bold }
        """;

    [Fact]
    public void AStyleSheetParsesIntoItsRulesAndDeclarations()
    {
        var diagnostics = new List<TemplateDiagnostic>();
        var rules = CssParser.ParseStyleSheet(Sheet, new SourcePos(1, 1, "sheet.css"), diagnostics);

        Assert.Empty(diagnostics);
        var atRules = rules.OfType<CssAtRule>().Select(r => r.Name).ToList();
        Assert.Equal(["import", "font-face", "page", "media"], atRules);

        var page = rules.OfType<CssAtRule>().Single(r => r.Name == "page");
        var declarations = CssParser.DeclarationsOf(page.Block!, diagnostics);
        Assert.Equal(["size", "margin"], declarations.Select(d => d.Name));
        Assert.True(declarations[1].Important);
        Assert.Equal(3, page.Pos.Line);

        var media = rules.OfType<CssAtRule>().Single(r => r.Name == "media");
        var inner = Assert.Single(CssParser.RulesOf(media.Block!, diagnostics).OfType<CssQualifiedRule>());
        var selectors = CssSelectorParser.ParseList(inner.Prelude, out var error, out _);
        Assert.Null(error);
        Assert.Equal([201, 1], selectors.Select(s => s.Specificity));
    }

    [Fact]
    public void SelectorsMatchByTypeClassAttributeAndPosition()
    {
        var rules = CssParser.ParseStyleSheet(Sheet, new SourcePos(1, 1, "sheet.css"), null);
        var last = rules.OfType<CssQualifiedRule>().Last();
        var selector = Assert.Single(CssSelectorParser.ParseList(last.Prelude, out _, out _));

        var table = new Element("table", null, null);
        var rows = Enumerable.Range(0, 3).Select(i => new Element("tr", table, null, i, 3)).ToList();
        var cell = new Element("td", rows[2], null, attributes: new() { ["data-kind"] = "summary" });
        var otherRow = new Element("td", rows[1], null, attributes: new() { ["data-kind"] = "summary" });
        var otherKind = new Element("td", rows[2], null, attributes: new() { ["data-kind"] = "total" });

        Assert.True(selector.Matches(cell));
        Assert.False(selector.Matches(otherRow));
        Assert.False(selector.Matches(otherKind));
    }

    [Fact]
    public void AnUnsupportedPseudoClassIsRefusedWithItsPosition()
    {
        var rules = CssParser.ParseStyleSheet("p:hover { color: red }", new SourcePos(4, 3, "t"), null);
        var rule = Assert.Single(rules.OfType<CssQualifiedRule>());
        Assert.Null(CssSelectorParser.ParseList(rule.Prelude, out var error, out var pos));
        Assert.Contains("hover", error);
        Assert.Equal(4, pos.Line);
    }

    private sealed class Element(string name, Element? parent, string? id, int index = 0, int count = 1,
        Dictionary<string, string>? attributes = null) : ICssElement
    {
        public string Name => name;
        public string? Id => id;
        public ICssElement? Parent => parent;
        public int Index => index;
        public int Count => count;
        public bool IsEmpty => false;
        public bool HasClass(string className) => false;
        public string? Attribute(string attribute) => attributes?.GetValueOrDefault(attribute);
    }
}
