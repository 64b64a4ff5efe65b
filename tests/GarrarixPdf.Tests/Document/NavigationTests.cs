/*
 * Builds PDF documents in memory and checks their navigation parts: an outline with a nested item,
 * named destinations that links reach by name, and link annotations to a page and to a URI. The
 * first test saves and reopens the document, so each part must survive both writing and parsing.
 * The other two check how outline levels are numbered and that a named destination cannot itself
 * point at another name.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Tests.Document;

public sealed class NavigationTests
{
    [Fact]
    public void OutlineNamedDestinationsAndLinks_ReadBackAfterASave()
    {
        using var created = PdfDocument.Create();
        for (var i = 0; i < 3; i++)
            created.Pages.Add();
        // The children callback adds Details under Intro, so Details sits one level below its
        // parent.
        created.Outline.Add("Intro", created.Pages[0], children: item => item.Add("Details", created.Pages[2]));
        created.NamedDestinations.Set("appendix", PdfDestination.At(created.Pages[2], top: 700));
        created.Pages[0].Links.Add(new PdfRectangle(72, 72, 200, 90), PdfDestination.Named("appendix"));
        created.Pages[1].Links.AddUri(new PdfRectangle(72, 72, 200, 90), "https://example.org/");

        using var document = PdfDocument.Open(created.ToArray());

        // All() lists the parent before its child, which gives this order.
        Assert.Equal(["Intro", "Details"], document.Outline.All().Select(i => i.Title).ToArray());
        Assert.Equal(2, document.Outline.Find("Details")!.Destination!.PageIndex);
        var link = Assert.Single(document.Pages[0].Links);
        // The link holds only the name; Resolve looks it up among the named destinations to reach
        // page 2 at top 700.
        var target = document.NamedDestinations.Resolve(link.Destination!);
        Assert.Equal(2, target!.PageIndex);
        Assert.Equal(700, target.Top);
        Assert.Equal("https://example.org/", Assert.Single(document.Pages[1].Links).Uri);
        // Each link is stored as an annotation, one on each of the first two pages, so two in all.
        Assert.Equal(2, document.Pages[0].Annotations.Count() + document.Pages[1].Annotations.Count());
    }

    [Fact]
    public void OutlineLevel_CountsFromZeroAtTheRootsChildren()
    {
        using var document = PdfDocument.Create();
        document.Pages.Add();
        document.Outline.Add("Intro", document.Pages[0], children: item => item.Add("Details", document.Pages[0]));

        Assert.Equal([0, 1], document.Outline.All().Select(i => i.Level).ToArray());
    }

    [Fact]
    public void NamedDestinations_RefuseADestinationThatIsItselfNamed()
    {
        using var document = PdfDocument.Create();
        document.Pages.Add();

        // Set throws even though neither name exists, so the refusal comes from the destination
        // being by name, not from a missing target.
        Assert.Throws<ArgumentException>(() => document.NamedDestinations.Set("loop", PdfDestination.Named("other")));
    }
}
