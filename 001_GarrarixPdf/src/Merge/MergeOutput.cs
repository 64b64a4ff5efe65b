using System.IO;
using System.IO.Compression;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Merge;

/// <summary>Where a merge writes its documents.</summary>
public abstract class MergeOutput
{
    /// <summary>
    /// Only classes in this assembly can derive, so the factory methods are the only way to build
    /// an output.
    /// </summary>
    private protected MergeOutput() { }

    /// <summary>One PDF, documents appended in output order.</summary>
    public static MergeOutput Combined(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return new CombinedOutput(stream);
    }

    /// <summary>
    /// One document at a time, delivered to <paramref name="write"/> and then discarded.
    /// </summary>
    public static MergeOutput PerRecord(Action<MergeDocument> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        return new CallbackOutput(write);
    }

    /// <summary>
    /// One file per document plus an optional manifest, in a ZIP archive.
    /// Named with <see cref="MergeOptions.FileName"/>.
    /// </summary>
    public static MergeOutput Zip(Stream stream, bool manifest = true)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return new ZipOutput(stream, manifest);
    }

    /// <summary>
    /// One file per document plus an optional manifest, written under <paramref name="path"/>.
    /// </summary>
    public static MergeOutput Directory(string path, bool manifest = true)
    {
        ArgumentNullException.ThrowIfNull(path);
        return new DirectoryOutput(path, manifest);
    }

    /// <summary>True for the combined output.</summary>
    internal virtual bool IsCombined => false;

    internal virtual void WriteExtra(PdfDocument pdf, MergeRun run) { }

    internal abstract int Write(MergeDocument document, PdfDocument pdf, MergeRun run);
    internal abstract void Finish(MergeRun run);
}

internal sealed class CallbackOutput(Action<MergeDocument> write) : MergeOutput
{
    internal override int Write(MergeDocument document, PdfDocument pdf, MergeRun run)
    {
        write(document);
        return 0;
    }

    internal override void Finish(MergeRun run) { }
}

internal sealed class ZipOutput(Stream stream, bool manifest) : MergeOutput
{
    private ZipArchive? _zip;

    internal override int Write(MergeDocument document, PdfDocument pdf, MergeRun run)
    {
        // The archive is opened on the first document. leaveOpen keeps the caller's stream usable
        // after the archive is disposed.
        _zip ??= new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        var entry = _zip.CreateEntry(document.FileName, CompressionLevel.Optimal);

        // A fixed timestamp makes the archive byte-stable across runs, which is what a
        // host wants when it diffs two outputs.
        entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // In create mode only one entry can be open at a time, so this stream must be closed
        // before the next CreateEntry.
        using var output = entry.Open();
        output.Write(document.Pdf.Span);
        return 0;
    }

    internal override void Finish(MergeRun run)
    {
        // A batch where every record failed to render still closes with a valid (empty)
        // archive.
        _zip ??= new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
        if (manifest)
        {
            var entry = _zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
            entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var output = entry.Open();
            run.Report.WriteManifestJson(output);
        }
        // Disposing writes the central directory. Without it the archive cannot be read.
        _zip.Dispose();
        _zip = null;
    }
}

internal sealed class DirectoryOutput(string path, bool manifest) : MergeOutput
{
    internal override int Write(MergeDocument document, PdfDocument pdf, MergeRun run)
    {
        // An empty path writes to the current directory.
        string root = Path.GetFullPath(path.Length == 0 ? "." : path);
        // The trailing separator stops a sibling such as "out2" from passing the prefix check for
        // root "out".
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // '/' becomes the platform separator, so names can create subfolders. GetFullPath resolves
        // ".." before the check.
        string target = Path.GetFullPath(Path.Combine(root, document.FileName.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidOperationException($"The output name '{document.FileName}' leads outside the output folder.");
        // Creates any subfolders named in the file name.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        File.WriteAllBytes(target, document.Pdf.ToArray());
        return 0;
    }

    internal override void Finish(MergeRun run)
    {
        System.IO.Directory.CreateDirectory(path.Length == 0 ? "." : path);
        if (manifest)
        {
            // File.Create replaces a manifest left by an earlier run.
            using var manifestStream = File.Create(Path.Combine(path, "manifest.json"));
            run.Report.WriteManifestJson(manifestStream);
        }
    }
}
