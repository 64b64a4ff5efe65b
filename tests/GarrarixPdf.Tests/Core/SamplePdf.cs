using System.Text;

namespace GarrarixPdf.Tests.Core;

/// <summary>Builds small PDF files as bytes, with a correct cross-reference table.</summary>
internal static class SamplePdf
{
    /// <summary>A file of the given objects (object 1 is the catalog), numbered from 1.</summary>
    public static byte[] Build(params string[] objects) => BuildWithTrailer("", objects);

    /// <summary>A file of the given objects whose trailer also holds <paramref name="trailer"/>.</summary>
    public static byte[] BuildWithTrailer(string trailer, params string[] objects)
    {
        var text = new StringBuilder("%PDF-1.7\n%\u00e2\u00e3\u00cf\u00d3\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(text.ToString()));
            text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(text.ToString());
        text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            text.Append($"{offset:D10} 00000 n \n");
        text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R {trailer}>>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>A one-page document whose page draws <paramref name="content"/>.</summary>
    public static byte[] OnePage(string content = "BT /F1 12 Tf 72 720 Td (Hello) Tj ET") => Build(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R >>",
        $"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
}
