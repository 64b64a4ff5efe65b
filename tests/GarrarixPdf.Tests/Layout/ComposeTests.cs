/*
 * Builds documents with Pdf.Compose and checks the output by reopening the bytes with PdfFile. The
 * checks read decoded page content, the structure tree, the AcroForm, or text from PdfExtractor.
 * The tests cover tables and headings flowing over pages, tagged structure, layout without
 * writing, streamed output, strict reference checks, letters and letter runs, label sheets,
 * imported pages with overlays, form fields, footnotes in split rows and chapter endnotes.
 * PageTexts and LetterRun are the shared helpers that turn a composed file into per-page text or
 * extracted pages.
 */
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Objects;

namespace GarrarixPdf.Tests.Layout;

public class ComposeTests
{
    // The decoded content of each page of a PDF, in page order.
    private static List<string> PageTexts(byte[] pdf)
    {
        var file = PdfFile.Open(pdf);
        var texts = new List<string>();
        Walk(file.Catalog.GetDictionary(PdfName.Pages)!);
        return texts;

        // Walks the page tree depth-first from the catalog's Pages node, so pages are added in
        // document order. A node with Kids is treated as an inner node; any other node is treated
        // as a page.
        void Walk(PdfDictionary node)
        {
            if (node.GetArray(PdfName.Kids) is { } kids)
            {
                for (int i = 0; i < kids.Count; i++)
                    Walk((PdfDictionary)kids.Get(i)!);
                return;
            }
            var text = new StringBuilder();
            // Contents may be one stream or an array of streams. Array parts are joined without a
            // separator, and a page with neither gives an empty string.
            if (node.GetStream(PdfName.Contents) is { } stream)
                text.Append(Encoding.Latin1.GetString(stream.ReadDecoded()));
            else if (node.GetArray(PdfName.Contents) is { } parts)
                for (int i = 0; i < parts.Count; i++)
                    text.Append(Encoding.Latin1.GetString(((PdfStream)parts.Get(i)!).ReadDecoded()));
            texts.Add(text.ToString());
        }
    }

    [Fact]
    public async Task AComposedDocumentHoldsItsTextOnTheRightPages()
    {
        // 120 rows are more than the first page holds, so the table spills onto later pages. The
        // folio after the forced page break uses fields that can resolve only once the page count
        // is known.
        var document = Pdf.Compose(d => d
            .Info(title: "Report")
            .Flow(f =>
            {
                f.Heading(1, "Quarterly report");
                f.Text("The first paragraph.");
                f.Table(t =>
                {
                    t.Columns("1fr 1fr");
                    t.Head(r => r.Text("Item").Text("Amount"));
                    for (int i = 0; i < 120; i++)
                        t.Row(r => r.Text("Row " + i).Text((i * 3).ToString()));
                });
                f.PageBreak();
                RichText folio = $"Page {Field.PageNumber()} of {Field.PageCount()}";
                f.Text(folio);
            }));

        byte[] pdf = document.ToArray();
        List<string> pages = PageTexts(pdf);

        // There must be at least three pages: the first has the heading and the start of the
        // table, the next-to-last has the last row, and the last has the folio alone.
        Assert.True(pages.Count >= 3);
        Assert.Contains("Quarterly report", pages[0]);
        Assert.Contains("Row 0", pages[0]);
        Assert.DoesNotContain("Row 119", pages[0]);
        Assert.Contains("Row 119", pages[^2]);
        // Both fields resolve to the final count, for example "Page 3 of 3" for a three-page
        // result.
        Assert.Contains($"Page {pages.Count} of {pages.Count}", pages[^1]);
        // Streamed, the same document has the same pages.
        using var stream = new MemoryStream();
        await document.StreamAsync(stream);
        Assert.Equal(pages, PageTexts(stream.ToArray()));
    }

    [Fact]
    public void ATaggedDocumentHasAStructureTreeWithItsHeadingsTablesAndFigures()
    {
        // Tagged turns on the structure tree. The empty canvas with Alt text should become a
        // Figure element carrying that text.
        byte[] pdf = Pdf.Compose(d => d.Tagged().Info(title: "Tagged", lang: "en").Flow(f =>
        {
            f.Heading(1, "Title");
            f.Table(t => t.Columns("1fr").Head("Name").Row(r => r.Text("Ada")));
            f.Canvas(20, (_, _) => { }).Alt("An empty drawing");
        })).ToArray();

        var file = PdfFile.Open(pdf);
        var root = file.Catalog.GetDictionary(PdfName.Of("StructTreeRoot"));
        Assert.NotNull(root);
        var roles = new List<string>();
        var alts = new List<string>();
        Collect(root!);
        Assert.Contains("H1", roles);
        Assert.Contains("Table", roles);
        Assert.Contains("Figure", roles);
        Assert.Contains("An empty drawing", alts);

        // Recurses through K, which may hold a single child dictionary or an array. Array entries
        // that resolve to anything but a dictionary are skipped. The S name is stored without its
        // leading slash.
        void Collect(PdfDictionary element)
        {
            if (element.GetName(PdfName.Of("S")) is { } role) roles.Add(role.ToString().TrimStart('/'));
            if (element.Get(PdfName.Of("Alt"))?.Resolve() is PdfString alt) alts.Add(alt.ToString());
            switch (element.Get(PdfName.Of("K"))?.Resolve())
            {
                case PdfDictionary kid: Collect(kid); break;
                case PdfArray kids:
                    for (int i = 0; i < kids.Count; i++)
                        if (kids.Get(i)?.Resolve() is PdfDictionary child) Collect(child);
                    break;
            }
        }
    }

    [Fact]
    public void LayingOutWithoutWritingReportsWhereEachPartLanded()
    {
        var document = Pdf.Compose(d => d.Flow(f =>
        {
            f.Text("First page");
            f.PageBreak();
            f.Text("Second page").Id("second");
        }));

        // Layout paginates without writing a file. The fragment found by the named id must match
        // the line that Inspect reports on page two, once both Y values are rounded to whole
        // units.
        LayoutResult layout = document.Layout();
        LayoutFragment second = Assert.Single(layout[ElementRef.Named("second")]);
        Assert.Equal(2, second.PageNumber);
        var inspection = document.Inspect();
        Assert.Equal(2, inspection.Pages.Count);
        var line = Assert.Single(inspection.Pages[1].Items, i => i.Text == "Second page");
        Assert.Equal(second.Bounds.Y, line.Bounds.Y, 0);
        Assert.DoesNotContain(inspection.Pages[0].Items, i => i.Text == "Second page");
    }

    [Fact]
    public void ATableMovedWholeToTheNextPageKeepsItsHead()
    {
        // The kept-together row does not fit below the space, so the table starts on page two.
        List<string> pages = PageTexts(Pdf.Compose(d => d.Flow(f =>
        {
            // Space(300) leaves too little room for the kept-together 450-high row, so the whole
            // table, head included, moves to page two even though RepeatHead is off.
            f.Text("Before").Space(300);
            f.Table(t => t.Columns("1fr").RepeatHead(false).Head("Heading")
                .Row(r => r.Cell(c => c.Text("Tall row").Space(450)), keepTogether: true));
        })).ToArray());

        Assert.Equal(2, pages.Count);
        // The head is searched for as a PDF string literal, which is why it is written with
        // parentheses.
        Assert.Contains("(Heading)", pages[1]);
    }

    [Fact]
    public void AnUnpairedSurrogateIsReportedAsAMissingCharacter()
    {
        // A lone high surrogate maps to no character, so layout records a MissingGlyphs diagnostic
        // and still returns a result.
        LayoutResult layout = Pdf.Compose(d => d.Fonts(f => f.Add("DejaVu", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"))
            .Styles(s => s.Base(b => b.Font("DejaVu"))).Flow(f => f.Text("a\uD800b"))).Layout();
        Assert.Contains(layout.Diagnostics, x => x.Kind == LayoutDiagnosticKind.MissingGlyphs);
    }

    [Fact]
    public async Task AStreamThatCannotBeWrittenFailsTheStreamedWrite()
    {
        // Enough pages that the first part of the file is written while the layout still runs.
        var document = Pdf.Compose(d => d.StrictStreaming().Flow(f =>
        {
            for (int i = 0; i < 1000; i++)
                f.Text("Page " + i).PageBreak();
        }));
        // A MemoryStream built over an array with writable set to false throws
        // NotSupportedException on a write. The streamed write must pass that exception on to the
        // awaiting caller.
        await Assert.ThrowsAsync<NotSupportedException>(() => document.StreamAsync(new MemoryStream([], false)));
    }

    [Fact]
    public void AStrictDocumentRefusesAReferenceToNothing()
    {
        // In strict mode, a page reference to a name no element carries makes writing fail with
        // LayoutReferenceException, which lists the missing names in Elements.
        var document = Pdf.Compose(d => d.Strict().Flow(f =>
        {
            RichText see = $"See page {Field.PageOf(ElementRef.Named("nowhere"))}.";
            f.Text(see);
        }));

        var error = Assert.Throws<LayoutReferenceException>(() => document.ToArray());
        Assert.Contains(ElementRef.Named("nowhere"), error.Elements);
    }

    [Fact]
    public void ALetterPutsTheRecipientInTheAddressWindowOnTheFirstPage()
    {
        // FormB comes from LetterStandardTests. Its RecipientZone is the window that the recipient
        // block must fall into.
        var standard = LetterStandard.FromJson(LetterStandardTests.FormB);
        var inspection = Pdf.Compose(d => d
            .Master(m => m.Letter(standard))
            .Flow(f =>
            {
                f.AddressWindow(standard, ["Sender GmbH, Weg 1, 12345 Ort"], ["Erika Mustermann", "Hauptstr. 5", "12345 Musterstadt"]);
                f.Text("Sehr geehrte Frau Mustermann,");
            })).Inspect();

        var page = inspection.Pages[0];
        var recipient = Assert.Single(page.Items, i => i.Text == "Erika Mustermann");
        LetterZone window = standard.RecipientZone;
        // The 0.01 tolerance lets the text start exactly on the zone's left or top edge despite
        // rounding.
        Assert.InRange(recipient.Bounds.X, window.Left - 0.01, window.Left + window.Width);
        Assert.InRange(recipient.Bounds.Y, window.Top - 0.01, window.Top + window.Height);
    }

    [Fact]
    public void ALabelSheetPutsEachItemInItsOwnLabel()
    {
        // A three-by-two grid gives six labels per sheet, so the seventh name starts a second
        // page.
        var format = LabelFormat.FromGaps("3x2", PageSizes.A4, 3, 2, 180, 300, 20, 40, 10, 10);
        string[] names = ["Ada", "Grace", "Alan", "Edsger", "Barbara", "Donald", "Ken"];
        List<string> pages = PageTexts(Pdf.Compose(d => d.LabelSheet(format, names, (c, name) => c.Text(name))).ToArray());

        Assert.Equal(2, pages.Count);
        Assert.Contains("Donald", pages[0]);
        Assert.Contains("Ken", pages[1]);
        Assert.DoesNotContain("Ken", pages[0]);
    }

    [Fact]
    public void ImportedPagesKeepTheirContentAndTakeNewDrawing()
    {
        // The source is itself a composed one-page PDF. Importing it puts that page before the
        // flow, and WithOverlay stamps text at the top right, checked here on the imported first
        // page.
        byte[] source = Pdf.Compose(d => d.Flow(f => f.Text("Imported text"))).ToArray();

        byte[] pdf = Pdf.Compose(d => d
            .Import(source)
            .Flow(f => f.Text("After the import")))
            .WithOverlay(l => l.Place(Anchor.TopRight, c => c.Text("Stamped"), width: 100))
            .ToArray();

        List<string> pages = PageTexts(pdf);
        Assert.Equal(2, pages.Count);
        Assert.Contains("(Imported text)", pages[0]);
        Assert.Contains("(After the import)", pages[1]);
        // The overlay is drawn over the imported page as a form of its own.
        var file = PdfFile.Open(pdf);
        var first = (PdfDictionary)file.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!;
        var forms = first.GetDictionary(PdfName.Resources)!.GetDictionary(PdfName.Of("XObject"))!;
        // Some XObject in the first page's resources must be a form stream whose decoded content
        // shows the stamped text.
        Assert.Contains(forms.Keys, name => forms.GetStream(name) is { } form
            && Encoding.Latin1.GetString(form.ReadDecoded()).Contains("(Stamped)"));
    }

    [Fact]
    public void FormFieldsInALayoutBecomeAcroFormFields()
    {
        byte[] pdf = Pdf.Compose(d => d.Flow(f =>
        {
            f.TextField("name", width: 200, value: "Ada");
            f.CheckBox("agree");
            f.SignatureField("signature", 200, 40);
        })).ToArray();

        var form = PdfFile.Open(pdf).Catalog.GetDictionary(PdfName.Of("AcroForm"));
        Assert.NotNull(form);
        var names = new List<string>();
        var fields = form!.GetArray(PdfName.Of("Fields"))!;
        for (int i = 0; i < fields.Count; i++)
            names.Add(((PdfDictionary)fields.Get(i)!.Resolve()!).Get(PdfName.Of("T"))!.Resolve()!.ToString()!);
        // Fields are listed in the order they were added to the flow, each identified by its T
        // entry.
        Assert.Equal(["name", "agree", "signature"], names);
    }

    [Fact]
    public void AFootnoteInATableRowThatBreaksAcrossPagesTakesRoomOnThePageOfItsReference()
    {
        // The table row's one cell runs over two pages; without a note, page 1 ends with line 56.
        static List<string> Compose(bool note) => PageTexts(Pdf.Compose(d => d.Footnotes().Flow(f => f.Table(t =>
        {
            t.Columns("1fr");
            t.Row(r => r.Cell(c =>
            {
                for (int i = 0; i < 90; i++)
                {
                    if (note && i == 55)
                    {
                        RichText noted = $"Line {i}{Rich.Footnote("The note of line 55")}";
                        c.Text(noted);
                    }
                    else
                    {
                        c.Text("Line " + i);
                    }
                }
            }));
        }))).ToArray());

        List<string> plain = Compose(note: false);
        List<string> noted = Compose(note: true);

        Assert.Contains("(Line 56)", plain[0]);
        Assert.Contains("The note of line 55", noted[0]);
        Assert.DoesNotContain("(Line 56)", noted[0]);
        Assert.Contains("(Line 56)", noted[1]);
    }

    // A run of three letters, the second of two pages, read back page by page.
    private static List<ExtractedPage> LetterRun(LetterMasterOptions? options = null)
    {
        // Letter 2 has an explicit page break, so the run has four pages: letter 1, letter 2
        // twice, then letter 3. IncludePaths keeps path objects in the extraction so the tests can
        // see stroked marks.
        var standard = LetterStandard.FromJson(LetterStandardTests.FormB);
        var extractor = new PdfExtractor(PdfFile.Open(Pdf.Compose(d => d
            .Master("letter", m => m.Letter(standard, h => h.Text("Sender GmbH"), options))
            .Letters("letter", [1, 2, 3], (c, n) =>
            {
                c.Text("Letter " + n);
                if (n == 2)
                {
                    c.PageBreak();
                    c.Text("Letter 2 goes on");
                }
            })).ToArray()), new() { IncludePaths = true });
        return [.. Enumerable.Range(0, extractor.PageCount).Select(extractor.GetPage)];
    }

    [Fact]
    public void ALetterRunHasTheLetterheadAndMarksOnEachLettersFirstPageOnly()
    {
        List<ExtractedPage> pages = LetterRun();
        // Page index 2, the second page of letter 2, is the only page that is not a letter's first
        // page. By default, both the letterhead text and the stroked marks follow this pattern;
        // MarksOnEveryPage puts the marks on every page.
        bool[] first = [true, true, false, true];

        Assert.Equal(first, pages.Select(p => p.GetText().Contains("Sender GmbH")));
        Assert.Equal(first, pages.Select(p => p.Paths.Any(x => x.IsStroked)));
        Assert.All(LetterRun(new() { MarksOnEveryPage = true }), p => Assert.Contains(p.Paths, x => x.IsStroked));
    }

    [Fact]
    public void ALetterRunNumbersEachLettersOwnPages()
    {
        // Page index 2 is the second of letter 2's two pages, so numbering restarts per letter and
        // reads 2 / 2.
        Assert.Contains("2 / 2", LetterRun()[2].GetText());
    }
    [Fact]
    public void ChapterEndnotesAreListedAtTheEndOfEachChapter()
    {
        // With chapter placement, each note is listed before the next level-1 heading. So in the
        // extracted text, the first note comes before "Chapter two" and the second comes after it.
        string text = PdfExtractor.ExtractText(PdfFile.Open(Pdf.Compose(d => d
            .Flow(f =>
            {
                f.Heading(1, "Chapter one");
                f.Text($"Noted{Rich.Endnote("The note of chapter one")}");
                f.Heading(1, "Chapter two");
                f.Text($"Noted{Rich.Endnote("The note of chapter two")}");
            })
            .Endnotes(EndnotePlacement.Chapter)).ToArray()));

        int second = text.IndexOf("Chapter two", StringComparison.Ordinal);
        Assert.InRange(text.IndexOf("The note of chapter one", StringComparison.Ordinal), 0, second);
        Assert.InRange(text.IndexOf("The note of chapter two", StringComparison.Ordinal), second, text.Length);
    }
}
