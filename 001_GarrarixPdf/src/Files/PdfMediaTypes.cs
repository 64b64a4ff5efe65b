namespace Garrarix.Pdf.Files;

/// <summary>The media types of the files content commonly refers to, told from their extensions.</summary>
public static class PdfMediaTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
        [".ttf"] = "font/ttf",
        [".otf"] = "font/otf",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".css"] = "text/css",
        [".html"] = "text/html",
        [".htm"] = "text/html",
        [".txt"] = "text/plain",
        [".csv"] = "text/csv",
        [".json"] = "application/json",
        [".xml"] = "application/xml",
        [".pdf"] = "application/pdf",
    };

    /// <summary>The media type of a file named <paramref name="reference"/>, or null when its extension is not known.</summary>
    public static string? FromExtension(string reference)
    {
        var query = reference.IndexOfAny(['?', '#']);
        var path = query < 0 ? reference : reference[..query];
        return ByExtension.GetValueOrDefault(Path.GetExtension(path));
    }
}
