using Garrarix.Pdf.Markdown;

namespace GarrarixPdf.Tests.Templates;

public class MarkdownParserTests
{
    private static string Styled(string markdown) => string.Join("|", InlineParser.Parse(markdown, new Dictionary<string, (string, string?)>())
        .Select(r => r.Style == InlineStyle.None ? r.Text : $"{Letters(r.Style)}:{r.Text}"));

    private static string Letters(InlineStyle style) =>
        (style.HasFlag(InlineStyle.Emphasis) ? "E" : "") + (style.HasFlag(InlineStyle.Strong) ? "S" : "") + (style.HasFlag(InlineStyle.Strikethrough) ? "X" : "");

    [Theory]
    [InlineData("*a* **b**", "E:a| |S:b")]
    [InlineData("***both***", "ES:both")]
    [InlineData("**a*", "*|E:a")]
    [InlineData("*a **b** c*", "E:a |ES:b|E: c")]
    [InlineData("~~gone~~ kept", "X:gone| kept")]
    [InlineData("snake_case_name", "snake_case_name")]
    [InlineData("*foo**bar**baz*", "E:foo|ES:bar|E:baz")]
    [InlineData("\\*not\\*", "*not*")]
    public void EmphasisPairsAsCommonMarkSays(string markdown, string expected) => Assert.Equal(expected, Styled(markdown));

    [Fact]
    public void InlineHtmlIsDroppedAndABreakTagBreaksTheLine()
    {
        Assert.Equal("a\nb c", Styled("a<br>b <span class=\"x\">c</span>"));
        Assert.Equal("a <not a tag", Styled("a <not a tag"));
    }

    [Fact]
    public void ALinkDestinationTakesAnEscapedParenthesisAndEntities()
    {
        var link = Assert.Single(InlineParser.Parse("[a](b\\)c&amp;d) e", new Dictionary<string, (string, string?)>()), r => r.Url is not null);
        Assert.Equal(("a", "b)c&d"), (link.Text, link.Url));
    }

    [Fact]
    public void BlocksOfADocumentAreRead()
    {
        var (blocks, references) = BlockParser.Parse("""
            # Title

            Some *text* with a [link][ref].

            - one
            - [x] two

            <div class="note">
              Visible &amp; kept
            </div>

            <script>hidden()</script>

            [ref]: https://example.org "Example"
            """);

        Assert.Equal(new HeadingBlock(1, "Title"), blocks[0]);
        Assert.IsType<ParagraphBlock>(blocks[1]);
        var list = Assert.IsType<ListBlock>(blocks[2]);
        Assert.Equal(2, list.Items.Count);
        Assert.Equal([null, true], list.Tasks);
        var html = Assert.Single(blocks.OfType<HtmlBlock>());
        Assert.Equal("Visible & kept", html.Text);
        Assert.Equal("https://example.org", references["REF"].Target);
    }
}
