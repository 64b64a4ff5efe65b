/*
 * Parses small SVG documents, draws them onto a PDF canvas and reads the content stream as Latin-1
 * text, looking for the operators each feature should produce. Other tests check two things: the
 * font shorthand must resolve exactly like the separate attributes, and malformed, non-SVG,
 * oversized or entity-declaring input must be rejected.
 */
using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Svg;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>Job 5: an SVG document parsed and drawn on a page.</summary>
public class SvgTests
{
    /// <summary>
    /// The viewBox is twice the width and height, so user units scale by one half. The path inside
    /// defs is drawn only through the use element.
    /// </summary>
    private const string Drawing = """
        <svg xmlns="http://www.w3.org/2000/svg" xmlns:xlink="http://www.w3.org/1999/xlink" width="200" height="100" viewBox="0 0 400 200">
          <style>.blue { fill: #0000ff }</style>
          <defs>
            <linearGradient id="fade"><stop offset="0" stop-color="red"/><stop offset="1" stop-color="yellow"/></linearGradient>
            <path id="curve" d="M10 150 Q 200 50 390 150"/>
          </defs>
          <rect x="10" y="10" width="100" height="50" class="blue"/>
          <circle cx="200" cy="60" r="40" fill="url(#fade)" stroke="black" stroke-width="4"/>
          <g transform="translate(300 20)" opacity="0.5"><polygon points="0,0 60,0 30,50" fill="green"/></g>
          <use xlink:href="#curve" fill="none" stroke="gray"/>
          <text x="20" y="190" font-family="Helvetica" font-size="20">Hello SVG</text>
        </svg>
        """;

    [Fact]
    public void ADocumentIsParsedAndDrawn()
    {
        var svg = SvgDocument.Parse(Drawing);
        // 200 × 100 CSS pixels are 150 × 75 points.
        Assert.Equal(150, svg.Width, 6);
        Assert.Equal(75, svg.Height, 6);

        var canvas = new PdfCanvas();
        svg.Draw(canvas, 0, 0);
        canvas.EnsureComplete();
        var content = Encoding.Latin1.GetString(canvas.Content.Span);

        // The class rule paints the rectangle blue, the gradient fills the circle through a
        // shading, the group's opacity goes through a graphics state, and the text is shown.
        Assert.Contains("0 0 1 rg", content);
        Assert.Matches(@"/Sh\d+ sh", content);
        Assert.Matches(@"/GS\d+ gs", content);
        Assert.Contains("(Hello SVG) Tj", content);
        // The PDF cubic curve operator, which comes from the circle's outline or the quadratic
        // path once they are emitted as cubic segments.
        Assert.Contains(" c\n", content);
    }

    [Fact]
    public void TheFontShorthandTakesALightNumericWeightAheadOfTheSize()
    {
        string Drawn(string font)
        {
            var canvas = new PdfCanvas();
            SvgDocument.Parse($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"50\"><text x=\"5\" y=\"30\" {font}>Hello</text></svg>").Draw(canvas, 0, 0);
            canvas.EnsureComplete();
            return Encoding.Latin1.GetString(canvas.Content.Span);
        }

        // Both forms must give byte-identical content. The weight 400 ahead of the size must not
        // be read as the size or change the font that is chosen.
        Assert.Equal(Drawn("font-family=\"Helvetica\" font-size=\"20\""), Drawn("style=\"font: 400 20px Helvetica\""));
    }

    [Fact]
    public void MalformedOrOversizedDocumentsAreRefused()
    {
        Assert.Throws<SvgException>(() => SvgDocument.Parse("<svg><g></svg>"));
        Assert.Throws<SvgException>(() => SvgDocument.Parse("<html/>"));
        // Three is fewer than the elements in the drawing, so the element limit alone causes the
        // rejection.
        Assert.Throws<SvgException>(() => SvgDocument.Parse(Drawing, new SvgOptions { MaxElements = 3 }));
        // An entity declaration is not expanded.
        Assert.ThrowsAny<Exception>(() => SvgDocument.Parse("<!DOCTYPE svg [<!ENTITY a \"aaaa\">]><svg>&a;</svg>"));
    }
}
