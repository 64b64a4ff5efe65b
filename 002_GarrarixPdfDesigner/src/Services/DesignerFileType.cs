using System.Collections.Generic;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>A kind of file the designer works with.</summary>
/// <remarks>
/// Each host passes the subset it wants to
/// <see cref="IDesignerPlatform.OpenFiles(IReadOnlyList{DesignerFileType})"/>:
/// a user opening an AXT template need not be offered PDFs. The pattern
/// is the desktop's file filter convention: an extension glob, lower case.
/// </remarks>
public sealed record DesignerFileType(
    string Name,
    IReadOnlyList<string> Patterns,
    IReadOnlyList<string> MimeTypes)
{
    /// <summary>An AXT template, the designer's native format.</summary>
    public static DesignerFileType AxtTemplate { get; } = new(
        "AXT template",
        ["*.axt", "*.xml"],
        ["application/xml", "text/xml"]);

    /// <summary>A PDF, as a rendering to learn from.</summary>
    public static DesignerFileType Pdf { get; } = new(
        "PDF",
        ["*.pdf"],
        ["application/pdf"]);

    /// <summary>A data file an AXT template pulls placeholder values from.</summary>
    public static DesignerFileType Data { get; } = new(
        "Data (JSON or CSV)",
        ["*.json", "*.csv"],
        ["application/json", "text/csv"]);

    /// <summary>A font painted into a document.</summary>
    public static DesignerFileType Font { get; } = new(
        "Font",
        ["*.ttf", "*.otf", "*.woff", "*.woff2"],
        ["font/ttf", "font/otf", "font/woff", "font/woff2", "application/octet-stream"]);

    /// <summary>An image that becomes an image component.</summary>
    /// <remarks>Shared with the editing layer, so the designer's picker and its
    /// importer agree on which files are pictures.</remarks>
    public static DesignerFileType Images { get; } = new(
        "Pictures",
        Editing.ImageImport.FilePatterns,
        ["image/png", "image/jpeg", "image/gif", "image/bmp", "image/webp", "image/tiff", "image/svg+xml"]);

    /// <summary>An Garrarix.PDF licence file.</summary>
    public static DesignerFileType License { get; } = new(
        "Garrarix.PDF licence",
        ["*.licence", "*.license", "*.txt"],
        ["text/plain", "application/octet-stream"]);
}
