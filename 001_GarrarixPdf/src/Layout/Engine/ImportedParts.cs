using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A copied page: its source, its index, the reference of the new page object and the copy.</summary>
internal sealed record ImportedPage(PdfDictionary Source, int Index, PdfReference Reference, PdfDictionary Copy);

/// <summary>A copied annotation: its source, the source object number, the new reference and the copy.</summary>
internal sealed record CopiedAnnotation(PdfDictionary Source, int SourceNumber, PdfReference Target, PdfDictionary Copy);

/// <summary>Everything copied from one source file.</summary>
internal sealed class ImportedPart
{
    public ImportedPart(PdfFile file, ObjectCopier copier, ImportTagging tagging, StructNode part)
    {
        File = file;
        Copier = copier;
        Tagging = tagging;
        Part = part;
        // Pages and annotations start empty and are filled after construction, so the properties
        // never change which list they refer to, while the lists themselves stay open to
        // additions.
        Pages = [];
        Annotations = [];
    }

    /// <summary>The source file itself.</summary>
    public PdfFile File { get; }

    /// <summary>The copier used for this file.</summary>
    public ObjectCopier Copier { get; }

    /// <summary>
    /// The tagging details copied from this file.
    /// </summary>
    public ImportTagging Tagging { get; }

    /// <summary>The part this file becomes in the combined tree.</summary>
    public StructNode Part { get; }

    /// <summary>The pages it contributes, in order.</summary>
    public List<ImportedPage> Pages { get; }

    /// <summary>The annotations it contributes, with the page each copy belongs to.</summary>
    public List<(CopiedAnnotation Annotation, int PageNumber)> Annotations { get; }
}
