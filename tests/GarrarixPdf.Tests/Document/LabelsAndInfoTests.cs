using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Tests.Document;

public sealed class LabelsAndInfoTests
{
    [Fact]
    public void LabelsInfoPreferencesAndPresentation_ReadBackAfterASave()
    {
        using var created = PdfDocument.Create();
        for (var i = 0; i < 6; i++)
            created.Pages.Add();
        // Pages 0 and 1 get lowercase roman numbers. From page 2 numbering is arabic with the
        // prefix "A-" and starts again at 1.
        created.PageLabels.Set(0, PdfPageLabelStyle.LowercaseRoman).Set(2, PdfPageLabelStyle.Arabic, "A-");
        created.Info.Title = "Annual report";
        created.Info.Modified = new DateTimeOffset(2024, 3, 1, 9, 30, 0, TimeSpan.FromHours(1));
        created.ViewerPreferences.OpenWith(PdfPageMode.Outlines, PdfPageLayout.TwoPageRight).OpenAt(1, PdfOpenFit.Width);
        created.ViewerPreferences.Duplex = PdfDuplex.DuplexFlipLongEdge;
        created.Presentation(p => p.Transition(PdfTransitionStyle.Dissolve, 2));

        using var document = PdfDocument.Open(created.ToArray());

        // Page 2 is A-1 and page 3 is A-2.
        Assert.Equal(["i", "ii", "A-1", "A-2"], Enumerable.Range(0, 4).Select(document.PageLabels.GetLabel).ToArray());
        // FindPage maps a label back to its zero-based page index.
        Assert.Equal(3, document.PageLabels.FindPage("A-2"));
        Assert.Equal("Annual report", document.Info.Title);
        Assert.Equal(new DateTimeOffset(2024, 3, 1, 9, 30, 0, TimeSpan.FromHours(1)), document.Info.Modified);
        Assert.Equal(PdfPageMode.Outlines, document.ViewerPreferences.PageMode);
        Assert.Equal(PdfPageLayout.TwoPageRight, document.ViewerPreferences.PageLayout);
        Assert.Equal(PdfOpenFit.Width, document.ViewerPreferences.OpenFit);
        Assert.Equal(PdfDuplex.DuplexFlipLongEdge, document.ViewerPreferences.Duplex);
        Assert.Equal(PdfTransitionStyle.Dissolve, document.Pages[0].Transition!.Style);
    }

    [Fact]
    public void Transition_ReadWithADirectionItsStyleDoesNotUse_IsWrittenBack()
    {
        using var document = PdfDocument.Create();
        var page = document.Pages.Add();
        // A transition dictionary set by hand, with a Di entry next to Dissolve.
        page.Dictionary[Objects.PdfName.Of("Trans")] = new Objects.PdfDictionary
        {
            { Objects.PdfName.Of("S"), Objects.PdfName.Of("Dissolve") },
            { Objects.PdfName.Of("Di"), Objects.PdfInteger.Of(315) },
        };

        // Changing only the seconds must still write back a transition that reads as Dissolve.
        page.Transition = page.Transition! with { Seconds = 2 };

        using var reopened = PdfDocument.Open(document.ToArray());
        Assert.Equal((PdfTransitionStyle.Dissolve, 2.0), (reopened.Pages[0].Transition!.Style, reopened.Pages[0].Transition!.Seconds));
    }
}
