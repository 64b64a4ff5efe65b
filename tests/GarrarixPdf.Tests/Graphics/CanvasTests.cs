/*
 * Draws on a page through PdfCanvas, saves and reopens the file, and checks the operators and
 * resources written. It then tests the canvas's ordering rules, matrix composition and inversion,
 * CSS 3D transform parsing and path reversal. The drawing tests use a minimal three-object file
 * whose object 3 is the page. The canvas writes its content stream and resources to that page
 * through a PdfResourceWriter over the file's objects.
 */
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using GarrarixPdf.Tests.Core;

namespace GarrarixPdf.Tests.Graphics;

/// <summary>Job 1: drawing on a page with <see cref="PdfCanvas"/>, and the rules its operators keep.</summary>
public class CanvasTests
{
    /// <summary>
    /// The file holds a catalog, a page tree and one 612 by 792 page with no contents or resources;
    /// the page is object 3.
    /// </summary>
    private static PdfFile BlankPage() => PdfFile.Open(SamplePdf.Build(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"));

    [Fact]
    public void DrawingOnAPageIsSavedInItsContentStream()
    {
        var file = BlankPage();
        var page = (PdfDictionary)file.Objects[3];
        // A 2 by 1 RGB image at 8 bits per component: six bytes, one red pixel and then one blue.
        var image = PdfImageXObject.FromSamples(2, 1, DeviceColorSpace.Rgb, 8, new byte[] { 255, 0, 0, 0, 0, 255 });
        var gradient = new PdfLinearGradientBrush(0, 0, 100, 0,
            [new PdfColorStop(0, DeviceRgb.Of(1, 0, 0)), new PdfColorStop(1, DeviceRgb.Of(0, 0, 1))]);

        var canvas = new PdfCanvas();
        // The translation and the 90-degree rotation happen inside a saved state, so they end at
        // the restore and the later drawing is not rotated.
        canvas.SaveState()
            .Translate(50, 50).Rotate(90)
            .FillPath(PdfShapes.Rectangle(0, 0, 100, 40), new PdfSolidBrush(DeviceRgb.Of(0, 0.5, 0)))
            .StrokePath(PdfShapes.Line(0, 0, 100, 100), new PdfPen(DeviceGray.Black, 2) { DashStyle = PdfDashStyle.Dashed })
            .RestoreState();
        canvas.SaveState().FillPath(PdfShapes.Rectangle(200, 200, 100, 50), gradient).RestoreState();
        canvas.SaveState().SetOpacity(0.5).FillPath(PdfShapes.Rectangle(300, 300, 20, 20), DeviceGray.Black).RestoreState();
        canvas.BeginText().SetFont(PdfStandardFont.Helvetica, 12).MoveText(72, 720).ShowText("Hello").EndText();
        canvas.DrawImage(image, 100, 400, 60, 30);
        // WriteTo puts the content stream on the page and adds the font, shading, graphics state
        // and image to the page's resources.
        canvas.WriteTo(page, new PdfResourceWriter(file.Objects));

        // The saved bytes are reopened, so the assertions read what was written.
        var saved = PdfFile.Open(file.ToArray());
        var savedPage = (PdfDictionary)saved.Objects[3];
        var content = Encoding.Latin1.GetString(((PdfStream)savedPage.Get(PdfName.Contents)!).ReadDecoded());
        var resources = savedPage.GetDictionary(PdfName.Resources)!;

        // The 90-degree rotation is written as the exact matrix 0 1 -1 0 0 0, with no rounding
        // residue.
        Assert.Contains("0 1 -1 0 0 0 cm", content);
        Assert.Contains("0 0.5 0 rg", content);
        Assert.Matches(@"\[[\d. ]+\] 0 d", content);
        // The gradient is painted with sh through a named shading, and the opacity through a named
        // ExtGState. Their names end in a generated number, so only the prefix is matched.
        Assert.Matches(@"/Sh\d+ sh", content);
        Assert.Matches(@"/GS\d+ gs", content);
        Assert.Contains("Tf\n72 720 Td", content);
        Assert.Contains("(Hello) Tj", content);
        // The image is placed by scaling the unit square to 60 by 30 at (100, 400), and then drawn
        // with Do.
        Assert.Matches(@"60 0 0 30 100 400 cm\n/Im\d+ Do", content);
        Assert.Equal("Helvetica", Font(resources).GetName(PdfName.Of("BaseFont"))!.ToString().TrimStart('/'));
        // The ExtGState written for SetOpacity holds the value as ca, the fill alpha.
        var state = (PdfDictionary)First(resources, "ExtGState");
        Assert.Equal(0.5, ((PdfReal)state.Get(PdfName.Of("ca"))!).Value, 6);
        Assert.Equal(2, ((PdfDictionary)First(resources, "Shading")).GetInt(PdfName.Of("ShadingType")));
        Assert.Equal(2, ((PdfStream)First(resources, "XObject")).Dictionary.GetInt(PdfName.Of("Width")));
    }

    [Fact]
    public void OperatorsKeepTheirOrder()
    {
        var canvas = new PdfCanvas();
        // A path operator outside a path, text outside a text object and a restore without a save
        // are refused; so is content that ends unbalanced.
        Assert.Throws<InvalidOperationException>(() => canvas.LineTo(1, 1));
        Assert.Throws<InvalidOperationException>(() => canvas.ShowText("x"));
        Assert.Throws<InvalidOperationException>(() => canvas.RestoreState());
        canvas.BeginText();
        // Saving the graphics state is refused inside a text object.
        Assert.Throws<InvalidOperationException>(() => canvas.SaveState());
        Assert.Throws<InvalidOperationException>(() => canvas.ShowText("x"));
        Assert.Throws<InvalidOperationException>(canvas.EnsureComplete);
        canvas.EndText().SaveState().MoveTo(0, 0).LineTo(10, 0);
        // Text cannot begin while a path is open. Stroke ends the path, but the unmatched
        // SaveState still leaves the content unbalanced until RestoreState.
        Assert.Throws<InvalidOperationException>(() => canvas.BeginText());
        canvas.Stroke();
        Assert.Throws<InvalidOperationException>(canvas.EnsureComplete);
        canvas.RestoreState().EnsureComplete();
        // A finite number is required, and a restore brings back the state saved.
        Assert.Throws<ArgumentOutOfRangeException>(() => canvas.MoveTo(double.NaN, 0));
        canvas.SaveState().Translate(5, 5).RestoreState();
        // The translation made after the save is gone, so the transform is back to identity.
        Assert.Equal(PdfMatrix.Identity, canvas.CurrentTransform);
    }

    [Fact]
    public void MatricesComposeInPdfOrder()
    {
        // Translate then scale: a point is translated first (row vectors, as PDF composes).
        var m = PdfMatrix.Translation(10, 0) * PdfMatrix.Scaling(2, 2);
        // The point (1, 0) is first translated to (11, 0) and then scaled by 2, which gives (22,
        // 0).
        Assert.Equal(new PdfPoint(22, 0), m.Transform(new PdfPoint(1, 0)));
        Assert.True(m.TryInvert(out var inverse));
        Assert.Equal(new PdfPoint(1, 0), inverse.Transform(new PdfPoint(22, 0)));
        // A zero scale collapses the x axis, so the matrix has no inverse.
        Assert.False(PdfMatrix.Scaling(0, 1).TryInvert(out _));
        // A quarter turn is exact, and turning about a point keeps that point.
        Assert.Equal(new PdfMatrix(0, 1, -1, 0, 0, 0), PdfMatrix.Rotation(90));
        // A rotation about (5, 5), here by 33 degrees, maps that point to itself.
        Assert.Equal(new PdfPoint(5, 5), PdfMatrix.RotationAt(33, 5, 5).Transform(new PdfPoint(5, 5)));
        // The 3D matrix of a CSS transform: rotateY(180deg) turns the plane's back to the viewer.
        Assert.True(PdfMatrix3D.ParseCss("rotateY(180deg)", 100, 100).IsBackFacing);
        // A 2D mirror in x is not counted as back-facing, unlike the half turn about y.
        Assert.False(PdfMatrix3D.ParseCss("scaleX(-1)", 100, 100).IsBackFacing);
        // A pure translation has a 2D affine form, and pt values map one to one onto PDF units.
        Assert.True(PdfMatrix3D.ParseCss("translate(10pt, 5pt)", 0, 0).TryGetAffine2D(out var affine));
        Assert.Equal(PdfMatrix.Translation(10, 5), affine);
        Assert.Throws<FormatException>(() => PdfMatrix3D.ParseCss("skewX(90deg)", 0, 0));
    }

    [Fact]
    public void AReversedPathKeepsTheFirstSegmentOfASubpathThatFollowsAClose()
    {
        // After the close the line to (0, 10) starts at the subpath start (0, 0), with no move.
        PdfPoint a = new(0, 0), b = new(10, 0), c = new(10, 10), d = new(0, 10);
        var path = new PdfPath([PdfPathVerb.MoveTo, PdfPathVerb.LineTo, PdfPathVerb.LineTo, PdfPathVerb.Close, PdfPathVerb.LineTo], [a, b, c, d]);
        // Reversed, the second subpath begins with a move to d and ends at a, so the trailing line
        // keeps its ends a and d.
        var expected = new PdfPath([PdfPathVerb.MoveTo, PdfPathVerb.LineTo, PdfPathVerb.LineTo, PdfPathVerb.Close, PdfPathVerb.MoveTo, PdfPathVerb.LineTo], [c, b, a, d, a]);
        Assert.Equal(expected.ToSvgData(), path.Reverse().ToSvgData());
    }

    private static PdfObject First(PdfDictionary resources, string category)
    {
        // Takes the first entry of a resource category and resolves it when it is an indirect
        // reference.
        var value = resources.GetDictionary(PdfName.Of(category))!.First().Value;
        return value is PdfReference reference ? reference.Resolve() : value;
    }

    private static PdfDictionary Font(PdfDictionary resources) => (PdfDictionary)First(resources, "Font");
}
