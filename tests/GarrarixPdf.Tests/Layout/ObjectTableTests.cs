/*
 * Builds one minimal PDF by hand through ObjectTable and checks that it reopens correctly with and
 * without object streams. It also checks that the trailer identifier is taken from the caller or,
 * when none is given, derived so that identical input gives identical bytes. Write is shared by
 * every case; each test varies only the object-stream switch and the identifier.
 */
using Garrarix.Pdf;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Objects;

namespace GarrarixPdf.Tests.Layout;

public class ObjectTableTests
{
    // A one-page file made the way the layout writes it: the page's content stream goes out ahead,
    // the dictionaries wait to be packed, and the file ends with its cross-reference and trailer.
    private static byte[] Write(bool objectStreams, byte[]? identifier = null)
    {
        var table = new ObjectTable();
        // Catalog and Pages are reserved before they have content because the page must point to
        // its parent. Set fills them in afterwards, once the page reference exists.
        var catalog = table.ReserveObject();
        var pages = table.ReserveObject();
        var content = table.Add(new PdfStream(new PdfDictionary(), "0 0 10 10 re f"u8.ToArray()));
        var page = table.Add(new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("Page"),
            [PdfName.Parent] = pages,
            [PdfName.MediaBox] = new PdfArray(PdfInteger.Of(0), PdfInteger.Of(0), PdfInteger.Of(200), PdfInteger.Of(100)),
            [PdfName.Contents] = content,
        });
        table.Set(pages, new PdfDictionary { [PdfName.Type] = PdfName.Pages, [PdfName.Kids] = new PdfArray(page), [PdfName.Count] = PdfInteger.Of(1) });
        table.Set(catalog, new PdfDictionary { [PdfName.Type] = PdfName.Catalog, [PdfName.Pages] = pages });
        var info = table.Add(new PdfDictionary { [PdfName.Of("Title")] = new PdfString("Tables") });
        // The catalog becomes the trailer's root and info its Info entry; identifier may be null.
        return table.Write(catalog, info, objectStreams, identifier);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WritesAFileThatOpensWithAndWithoutObjectStreams(bool objectStreams)
    {
        var bytes = Write(objectStreams);
        var file = PdfFile.Open(bytes);

        Assert.Equal(PdfName.Catalog, file.Catalog.GetName(PdfName.Type));
        var pages = file.Catalog.GetDictionary(PdfName.Pages)!;
        Assert.Equal(1, pages.GetInt(PdfName.Count));
        var page = (PdfDictionary) pages.GetArray(PdfName.Kids)![0].Resolve();
        Assert.Equal("0 0 10 10 re f"u8.ToArray(), page.GetStream(PdfName.Contents)!.ReadDecoded());
        Assert.Equal("Tables", file.Trailer.GetDictionary(PdfName.Info)!.GetString(PdfName.Of("Title"))!.ToText());
        // "/ObjStm" appears in the bytes only when objects were packed into object streams, so its
        // presence must follow the flag exactly.
        Assert.Equal(objectStreams, System.Text.Encoding.Latin1.GetString(bytes).Contains("/ObjStm"));
    }

    [Fact]
    public void TheIdentifierIsTheOneGivenOrHashedFromTheBytes()
    {
        byte[] given = [1, 2, 3, 4];
        var id = PdfFile.Open(Write(true, given)).Trailer.GetArray(PdfName.ID)!;
        // The first string of the trailer's ID array is the caller's four bytes, unchanged.
        Assert.Equal(given, ((PdfString) id[0]).Bytes.ToArray());

        // Without one, the same objects give the same identifier, so the output is reproducible.
        Assert.Equal(Write(false), Write(false));
        var hashed = (PdfString) PdfFile.Open(Write(false)).Trailer.GetArray(PdfName.ID)![0];
        // With no identifier given, the derived one is sixteen bytes long.
        Assert.Equal(16, hashed.Bytes.Length);
    }
}
