using GarrarixPdf.Tests.Core;

namespace GarrarixPdf.Tests.Conformance;

/// <summary>Small tagged files for the PDF/UA rules: one page whose line is tagged as the content of a structure element.</summary>
internal static class TaggedSample
{
    private const string Xmp = """
<?xpacket begin="" id="W5M0MpCehiHzreSzNTczkc9d"?>
<x:xmpmeta xmlns:x="adobe:ns:meta/"><rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
<rdf:Description rdf:about="" xmlns:pdfuaid="http://www.aiim.org/pdfua/ns/id/" xmlns:dc="http://purl.org/dc/elements/1.1/">
<pdfuaid:part>1</pdfuaid:part>
<dc:title><rdf:Alt><rdf:li xml:lang="x-default">Sample</rdf:li></rdf:Alt></dc:title>
</rdf:Description></rdf:RDF></x:xmpmeta>
<?xpacket end="w"?>
""";

    /// <summary>
    /// A PDF/UA-1 file: tagged, titled, in English, with a Document element holding an
    /// element of <paramref name="type"/> that claims <paramref name="claimedMcid"/> (the
    /// content marks MCID 0). With <paramref name="declared"/> false the catalog carries no
    /// metadata, language or viewer preferences.
    /// </summary>
    public static byte[] Build(string type = "P", int claimedMcid = 0, bool declared = true)
    {
        const string content = "/P <</MCID 0>> BDC 0 0 m 100 100 l S EMC";
        string catalog = declared
            ? "<< /Type /Catalog /Pages 2 0 R /MarkInfo << /Marked true >> /StructTreeRoot 5 0 R /Lang (en) /ViewerPreferences << /DisplayDocTitle true >> /Metadata 8 0 R >>"
            : "<< /Type /Catalog /Pages 2 0 R /MarkInfo << /Marked true >> /StructTreeRoot 5 0 R >>";
        return SamplePdf.Build(
            catalog,
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R /StructParents 0 >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /StructTreeRoot /K 6 0 R /ParentTree 9 0 R /ParentTreeNextKey 1 >>",
            "<< /Type /StructElem /S /Document /P 5 0 R /K [7 0 R] >>",
            $"<< /Type /StructElem /S /{type} /P 6 0 R /Pg 3 0 R /K {claimedMcid} >>",
            $"<< /Type /Metadata /Subtype /XML /Length {Xmp.Length} >>\nstream\n{Xmp}\nendstream",
            claimedMcid == 0 ? "<< /Nums [0 [7 0 R]] >>" : "<< /Nums [] >>");
    }
}
