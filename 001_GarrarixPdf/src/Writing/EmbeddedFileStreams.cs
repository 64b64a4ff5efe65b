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

    /// <summary>Whether <paramref name="key"/> is the key of a file specification's /EF dictionary.</summary>
    public static bool IsStreamKey(PdfName key) => EmbeddedFiles.Equals(key);

    /// <summary>Adds to <paramref name="numbers"/> the object numbers of the streams an /EF entry
    /// (<paramref name="key"/> and <paramref name="value"/>) refers to, as a dictionary is copied entry by entry.</summary>
    public static void Collect(PdfName key, PdfObject? value, HashSet<int> numbers)
    {
        if (!IsStreamKey(key) || value?.Resolve() is not PdfDictionary files)
            return;
        foreach (var (_, file) in files)
            if (file is PdfReference reference && reference.Resolve() is PdfStream)
                numbers.Add(reference.Id.Number);
    }
}
