using System.Runtime.CompilerServices;
using System.Text;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Loads templates and resources from a named directory tree under the caller's control. Paths
/// handed to it must resolve inside the directory; anything that escapes, by a rooted path or
/// by <c>..</c>, is reported as absent rather than read: a template is code, and the resolver
/// must never open a file the host did not set aside for it.
/// </summary>
public sealed class FileTemplateResolver : ITemplateResolver
{
    private const int ReadAttempts = 5;

    private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromMilliseconds(50);

    private readonly string _root;
    private readonly long _maxFileBytes = 16L * 1024 * 1024;

    /// <summary>Initializes a resolver over a directory; template names map to files beneath it.</summary>
    public FileTemplateResolver(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        // The root is fixed as a full path at construction. A relative directory therefore
        // resolves against the current directory at that moment, not at each read.
        _root = Path.GetFullPath(directory);
    }

    /// <summary>
    /// The largest file the resolver will read, in bytes; larger files are treated as absent, so
    /// a hostile name cannot buffer an arbitrary amount of the filesystem into memory. Sixteen
    /// megabytes by default, which a template or a font always stays far below.
    /// </summary>
    public long MaxFileBytes
    {
        get => _maxFileBytes;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            _maxFileBytes = value;
        }
    }

    /// <inheritdoc/>
    public async ValueTask<string?> GetTemplateAsync(
        string name, string? version, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(name);

        // A caller names the template either bare or with its .axt extension already; both map
        // to the same file, so the resolver accepts either without asking the host to care.
        var file = Inside(Path.HasExtension(name) ? name : name + ".axt");

        // Covers three cases: a path outside the root, a missing file, and a file over
        // MaxFileBytes. All three read as absent.
        if (!Readable(file))
        {
            return null;
        }

        // Shared, not exclusive: another loader reading at the same moment must not make this
        // read fail.
        var bytes = await ReadSharedAsync(file!, cancellationToken).ConfigureAwait(false);

        // Files are read as UTF-8 by default. A byte order mark overrides that and is stripped
        // from the text.
        using var reader = new StreamReader(
            new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async ValueTask<ReadOnlyMemory<byte>?> GetResourceAsync(string uri, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // A URI scheme, when present, is ignored: resources are referenced by path under the
        // same root as templates, so the two share one containment rule.
        var scheme = uri.IndexOf("://", StringComparison.Ordinal);
        var file = Inside(scheme >= 0 ? uri[(scheme + 3)..] : uri);

        if (!Readable(file))
        {
            return null;
        }

        return await ReadSharedAsync(file!, cancellationToken).ConfigureAwait(false);
    }

    // Reads one file under FileShare.Read, so several jobs can load the same templates at once.
    // A file still locked after the last attempt surfaces as its IOException.
    private static async ValueTask<byte[]> ReadSharedAsync(string file, CancellationToken cancellationToken)
    {
        // Five attempts means four waits of 50 ms, about 200 ms in all, before the fifth failure
        // propagates.
        const int Retries = ReadAttempts - 1;

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await using var stream = new FileStream(
                    file,
                    new FileStreamOptions
                    {
                        Mode = FileMode.Open,
                        Access = FileAccess.Read,
                        Share = FileShare.Read,
                        Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
                    });

                // The buffer is presized to the file length, so the copy does not regrow it.
                using var buffer = new MemoryStream((int)stream.Length);

                await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
                return buffer.ToArray();
            }
            catch (IOException) when (attempt < Retries)
            {
                await Task.Delay(ReadRetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private bool Readable(string? file)
    {
        if (file is null)
        {
            return false;
        }

        var info = new FileInfo(file);
        // The size is measured before the file is opened.
        return info.Exists && info.Length <= MaxFileBytes;
    }

    // Resolves a name against the root and rejects anything that lands outside it. The compare
    // is ordinal and case-sensitive.
    private string? Inside(string relative)
    {
        // Rooted names are rejected before combining because Path.Combine would return a rooted
        // second argument on its own, discarding the root.
        if (relative.Length == 0 || Path.IsPathRooted(relative))
        {
            return null;
        }

        var full = Path.GetFullPath(Path.Combine(_root, relative));
        // The trailing separator stops a sibling from matching. Without it, "/data/tpl-other/x"
        // would pass for root "/data/tpl". A name resolving to the root itself, such as ".", also
        // fails the test.
        var prefix = _root.EndsWith(Path.DirectorySeparatorChar)
            ? _root
            : _root + Path.DirectorySeparatorChar;

        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
    }
}
