namespace Garrarix.Pdf.Layout.Engine;

using System.Collections.Concurrent;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

/// <summary>Element names and their encoded forms, so that the per-element writing path encodes nothing.</summary>
internal static class StructureNames
{
    /// <summary>
    /// Both caches are shared across threads. GetOrAdd may run a factory twice under a race, but
    /// only one value is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PdfName> Names = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte[]> Tokens = new(StringComparer.Ordinal);

    public static PdfName Name(string value) => Names.GetOrAdd(value, v => PdfName.Of(v));

    /// <summary>
    /// Builds through Name, so asking for a token also caches the name.
    /// </summary>
    public static byte[] Token(string value) => Tokens.GetOrAdd(value, v => PdfObjectWriter.ToBytes(Name(v)));
}
