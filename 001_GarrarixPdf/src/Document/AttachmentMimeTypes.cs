using System.IO;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The MIME type of an attachment whose type is not given, by the extension of its name.
/// </summary>
internal static class AttachmentMimeTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".xml"] = "application/xml",
        [".json"] = "application/json",
        [".csv"] = "text/csv",
        [".txt"] = "text/plain",
        [".htm"] = "text/html",
        [".html"] = "text/html",
        [".eml"] = "message/rfc822",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
        [".svg"] = "image/svg+xml",
        [".zip"] = "application/zip",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
    };

    /// <summary>The MIME type of <paramref name="name"/>'s extension; <c>application/octet-stream</c> for an
    /// extension not listed.</summary>
    public static string FromFileName(string name) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(name)) ?? "application/octet-stream";
}
