using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Document;

/// <summary>Numbering for a Bates integer at the given number of digits.</summary>
public sealed record PdfBatesOptions
{
    /// <summary>Text before the number.</summary>
    public string Prefix { get; init; } = string.Empty;

    /// <summary>Text after the number.</summary>
    public string Suffix { get; init; } = string.Empty;

    /// <summary>The number on the first stamped page.</summary>
    public long Start { get; init; } = 1;

    /// <summary>The number is <see cref="string.PadLeft(int, char)"/>ed to this width.</summary>
    public int Digits { get; init; } = 6;

    /// <summary>Where the label goes on the page (<see cref="PdfStampPosition.BottomRight"/> by default).</summary>
    public PdfStampPosition Position { get; init; } = PdfStampPosition.BottomRight;

    /// <summary>Inset horizontally.</summary>
    public double MarginX { get; init; } = 34;

    /// <summary>Inset vertically.</summary>
    public double MarginY { get; init; } = 28;

    /// <summary>The face.</summary>
    public PdfFont Font { get; init; } = PdfStandardFont.Helvetica;

    /// <summary>The size in points.</summary>
    public double FontSize { get; init; } = 8;

    /// <summary>The colour.</summary>
    public PdfColor? Color { get; init; }

    /// <summary>Formats one number.</summary>
    public string Format(long number)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(number);
        // Padding never truncates. With Prefix "ABC" and Digits 6, 42 becomes "ABC000042" and
        // 1234567 becomes "ABC1234567".
        return Prefix + number.ToString(CultureInfo.InvariantCulture).PadLeft(
            Math.Clamp(Digits, 1, 18), '0') + Suffix;
    }

    internal void Validate()
    {
        ArgumentNullException.ThrowIfNull(Prefix);
        ArgumentNullException.ThrowIfNull(Suffix);
        ArgumentOutOfRangeException.ThrowIfNegative(Start);
        // Digits must lie from 1 to 18, the same range Format clamps to.
        ArgumentOutOfRangeException.ThrowIfLessThan(Digits, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(Digits, 18);
    }
}

/// <summary>What one document received.</summary>
public sealed record PdfBatesEntry(string Name, int PageCount, long FirstNumber, long LastNumber, string First, string Last);

/// <summary>The result.</summary>
public sealed class PdfBatesResult
{
    internal PdfBatesResult(IReadOnlyList<PdfBatesEntry> entries, long nextNumber)
    {
        Entries = entries;
        NextNumber = nextNumber;
    }

    /// <summary>One entry per document, in the supplied order.</summary>
    public IReadOnlyList<PdfBatesEntry> Entries { get; }

    /// <summary>The number after the last page stamped, for the next exhibit.</summary>
    public long NextNumber { get; }

    /// <summary>The index, as CSV.</summary>
    public void WriteIndexCsv(TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Rows end with CRLF, as CSV conventionally does.
        writer.Write("document,pages,first,last\r\n");
        foreach (var entry in Entries)
        {
            writer.Write(Csv(entry.Name)); writer.Write(',');
            writer.Write(entry.PageCount.ToString(CultureInfo.InvariantCulture)); writer.Write(',');
            writer.Write(Csv(entry.First)); writer.Write(',');
            writer.Write(Csv(entry.Last)); writer.Write("\r\n");
        }
    }

    /// <summary>The index, to a file.</summary>
    public Task WriteIndexAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        WriteIndexCsv(writer);
        // The index is built in memory and written once, as UTF-8 without a byte order mark.
        return File.WriteAllTextAsync(path, writer.ToString(), new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// A field containing a comma, quote, CR or LF is wrapped in quotes with inner quotes doubled,
    /// so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value) => value.AsSpan().IndexOfAny(",\"\r\n") < 0 ? value
    : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

/// <summary>Stamps a running number onto pages, as litigation exhibits are stamped.</summary>
/// <remarks>
/// <para><b>The numbering is continuous across the documents</b> in the order
/// they are stamped and returned as <see cref="PdfBatesResult.NextNumber"/> so
/// that the next exhibit can continue. Starting a fresh sequence per document,
/// which is what stamping each one in isolation does, produces exhibits that
/// all begin at 1, which is the defect this exists to prevent.</para>
///
/// <para><b>The documents are modified.</b> The numbers are stamped onto the
/// pages of the documents passed in, because a Bates number is meant to be
/// there.</para>
/// </remarks>
public static class PdfBates
{
    /// <summary>Stamps every page of every document, in order.</summary>
    public static PdfBatesResult Stamp(IEnumerable<PdfDocument> documents, PdfBatesOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(documents);
        options ??= new PdfBatesOptions();
        options.Validate();
        var entries = new List<PdfBatesEntry>();
        var next = options.Start;
        var number = 0;
        foreach (var document in documents)
        {
            // A null element is reported against the documents argument.
            ArgumentNullException.ThrowIfNull(document, nameof(documents));
            number++;
            // In-memory documents carry no file name, so the index calls them "document 1",
            // "document 2" and so on, counting from one.
            entries.Add(StampOne(document, string.Create(CultureInfo.InvariantCulture, $"document {number}"), options, ref next));
        }
        // next ends as Start plus the total page count. With Start 1 and documents of 3 and 5
        // pages, it is 9.
        return new PdfBatesResult(entries, next);
    }

    /// <summary>Stamps documents held on disk, writing each under the output folder with its original name.</summary>
    public static async Task<PdfBatesResult> StampFilesAsync(
        IEnumerable<string> paths, string outputDirectory,
        PdfBatesOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(outputDirectory);
        options ??= new PdfBatesOptions();
        options.Validate();
        var output = Path.GetFullPath(outputDirectory);
        var inputs = paths.Select(Path.GetFullPath).ToList();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in inputs)
        {
            // Each input is checked against the output folder before anything is written, because
            // the stamped copy is saved under the same name and would replace the file it came
            // from. Separators are trimmed so that "out" and "out/" compare equal.
            if (string.Equals(Path.GetDirectoryName(input), output.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The input " + input + " lies in the output folder and would be overwritten.", nameof(outputDirectory));
            // Every output goes into one folder under its input's name, so two inputs named alike,
            // differing only in case, would overwrite each other.
            if (!names.Add(Path.GetFileName(input)))
                throw new ArgumentException("Two inputs are called " + Path.GetFileName(input) +
                    "; their outputs would overwrite each other.", nameof(paths));
        }
        // The folder is created only once every input has passed the checks, so a rejected list
        // leaves nothing on disk.
        Directory.CreateDirectory(output);

        var entries = new List<PdfBatesEntry>();
        var next = options.Start;
        foreach (var input in inputs)
        {
            // Cancellation is checked between files, and files already saved stay in the output
            // folder.
            cancellationToken.ThrowIfCancellationRequested();
            var document = await PdfDocument.OpenAsync(input, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The document is disposed after it is saved, and also when stamping or saving throws.
            await using (document.ConfigureAwait(false))
            {
                entries.Add(StampOne(document, Path.GetFileName(input), options, ref next));
                await document.SaveAsync(Path.Combine(output, Path.GetFileName(input)), cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        return new PdfBatesResult(entries, next);
    }

    /// <summary>
    /// next is passed by reference, so each document carries on from the last page of the one
    /// before it.
    /// </summary>
    private static PdfBatesEntry StampOne(PdfDocument document, string name, PdfBatesOptions options, ref long next)
    {
        var first = next;
        foreach (var page in document.Pages)
        {
            page.Stamp(new PdfTextStamp(options.Format(next))
            {
                Font = options.Font,
                FontSize = options.FontSize,
                Color = options.Color,
                Position = options.Position,
                MarginX = options.MarginX,
                MarginY = options.MarginY,
            });
            next++;
        }
        var count = document.Pages.Count;
        // An empty document takes no number and leaves next unchanged, so its LastNumber is
        // FirstNumber minus one and both labels are empty.
        return count == 0 ? new PdfBatesEntry(name, 0, first, first - 1, string.Empty, string.Empty)
        : new PdfBatesEntry(name, count, first, next - 1, options.Format(first), options.Format(next - 1));
    }
}
