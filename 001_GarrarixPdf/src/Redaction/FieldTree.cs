using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction;

/// <summary>Detaches widgets from the interactive form's field tree.</summary>
internal static class FieldTree
{
    /// <summary>The most ancestors followed above a widget.</summary>
    private const int MaxDepth = 64;

    /// <summary>Drops the widget from the field tree, up to the /AcroForm /Fields array.</summary>
    public static void Remove(PdfDocument document, PdfDictionary widget)
    {
        var child = widget;
        // The depth cap ends the walk on a /Parent chain that loops back on itself.
        for (var depth = 0; depth < MaxDepth; depth++)
        {
            var parent = child.Get(PdfName.Parent) as PdfDictionary;
            // A field with no /Parent is top level and is listed in the /AcroForm /Fields array
            // instead.
            var kids = parent == null
                ? document.File.Catalog.GetDictionary(DocumentNames.AcroForm)?.GetArray(DocumentNames.Fields)
                : parent.GetArray(PdfName.Kids);
            if (kids == null)
                return;
            RemoveFrom(kids, child);
            // Only a field emptied of kids repeats the step. A shared parent keeps its siblings,
            // and the rest of the tree above it stays.
            if (parent == null || kids.Count > 0)
                return;
            child = parent;
        }
    }

    private static void RemoveFrom(PdfArray array, PdfDictionary target)
    {
        // Walking backwards keeps the indices still to visit valid after a removal. Every
        // occurrence is removed, not only the first.
        for (var i = array.Count - 1; i >= 0; i--)
            if (ReferenceEquals(array.Get(i), target))
                array.RemoveAt(i);
    }
}
