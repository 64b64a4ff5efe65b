using System.Text;
using Garrarix.Pdf.Templates.Syntax;

namespace GarrarixPdf.Tests.Templates;

public class AxtDocumentTests
{
    private const string Source =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
        "<!-- an invoice -->\n" +
        "<document xmlns=\"urn:garrarix:pdf:template:1\"  model='Invoice'>\n" +
        "\t<flow>\n" +
        "    <text  size=\"12pt\" >Total: {total | number:'0.00'} &amp; more</text>\n" +
        "    <![CDATA[ <raw> ]]>\n" +
        "  </flow>\n" +
        "</document>\n";

    [Fact]
    public void ParseEditAndWriteBackKeepsEveryUntouchedByte()
    {
        var document = AxtDocument.Parse(Source);
        Assert.Equal(Source, document.ToString());

        var text = document.Root.Descendants().Single(e => e.Name == "text");
        Assert.Equal("12pt", text.GetAttribute("size"));
        Assert.Equal(5, text.NameSpan.StartLine);
        Assert.Equal(6, text.NameSpan.StartColumn);

        text.SetAttribute("size", "14pt");
        text.SetAttribute("bold", "true");
        var written = document.ToString();

        // Only the edited tag changes: the declaration, the comment, the quotes, the tab and the CDATA stay.
        Assert.StartsWith(Source[..Source.IndexOf("<text", StringComparison.Ordinal)], written);
        Assert.EndsWith(Source[Source.IndexOf(">Total", StringComparison.Ordinal)..], written);
        Assert.Contains("size=\"14pt\"", written);
        Assert.Contains("bold=\"true\"", written);
        Assert.Equal(written, AxtDocument.Parse(written).ToString());
    }

    [Fact]
    public void BytesRoundTripWithTheByteOrderMark()
    {
        var bytes = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes(Source)).ToArray();
        var document = AxtDocument.Load(bytes);
        Assert.True(document.HasByteOrderMark);
        Assert.Equal(bytes, document.ToUtf8Bytes());
    }

    [Theory]
    [InlineData("<document><text></document>", 1, 17)]
    [InlineData("<document>\n  <text a=\"1\" a=\"2\"/></document>", 2, 0)]
    [InlineData("<document>&bogus</document>", 1, 11)]
    [InlineData("<document><!-- a -- b --></document>", 1, 0)]
    public void MalformedTextIsReportedWithItsPosition(string text, int line, int column)
    {
        var error = Assert.Throws<AxtSyntaxException>(() => AxtDocument.Parse(text));
        Assert.Equal(line, error.Line);
        if (column > 0) Assert.Equal(column, error.Column);
        Assert.Contains($"({error.Line},{error.Column})", error.Message);
    }

    [Fact]
    public void BytesThatAreNotUtf8AreRefused()
    {
        var error = Assert.Throws<AxtSyntaxException>(() => AxtDocument.Load(new byte[] { (byte)'<', 0xC3, 0x28, (byte)'>' }));
        Assert.Equal(0, error.Line);
    }
}
