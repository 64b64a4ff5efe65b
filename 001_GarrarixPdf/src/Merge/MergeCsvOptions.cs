using System.Text;

namespace Garrarix.Pdf.Merge;

/// <summary>How CSV data is read into merge records.</summary>
public sealed record MergeCsvOptions
{
    /// <summary>The field separator (default a comma).</summary>
    public char Delimiter { get; init; } = ',';

    /// <summary>The encoding of a stream; <see langword="null"/> reads UTF-8, or the encoding a byte-order mark
    /// names.</summary>
    public Encoding? Encoding { get; init; }

    /// <summary>The default options.</summary>
    public static MergeCsvOptions Default { get; } = new();
}
