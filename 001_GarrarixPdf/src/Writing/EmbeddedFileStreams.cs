using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Writing;

/// <summary>Finds the embedded-file streams a file specification names in its /EF dictionary.</summary>
internal static class EmbeddedFileStreams
{
    private static readonly PdfName EmbeddedFiles = PdfName.Of("EF");

    /// <summary>Adds to <paramref name="numbers"/> the object numbers of the streams <paramref name="dictionary"/>'s /EF refers to.</summary>
    public static void Collect(PdfDictionary dictionary, HashSet<int> numbers)
    {
        if (dictionary.GetDictionary(EmbeddedFiles) is not { } files)
            return;
        foreach (var (_, value) in files)
            if (value is PdfReference reference && reference.Resolve() is PdfStream)
                numbers.Add(reference.Id.Number);
    }
}
