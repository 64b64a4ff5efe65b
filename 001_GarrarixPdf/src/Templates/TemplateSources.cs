using Garrarix.Pdf.Files;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Templates;

/// <summary>One fetched resource: its data and media type, or the message of a refusal
/// or of a failure.</summary>
internal readonly record struct FetchedResource(
    ReadOnlyMemory<byte>? Data, string? MediaType, string? Refused, string? Failed);

/// <summary>The template and resource reader behind
/// <see cref="TemplateOptions.Resolver"/> and <see cref="TemplateOptions.FileProvider"/>:
/// the resolver when one is set, otherwise the file provider (the working directory
/// without one), and data URIs always decoded here.</summary>
internal sealed class TemplateSources
{
    private readonly ITemplateResolver? _resolver;
    private readonly IPdfFileProvider? _files;
    private readonly long _maxDataUriBytes;

    public TemplateSources(TemplateOptions options)
    {
        _resolver = options.Resolver;
        // A file provider is kept only when there is no resolver, which is what lets ReadAsync
        // assume it is set. In a browser the default provider is built without the working
        // directory.
        _files = _resolver is null ? options.FileProvider ?? DefaultProvider() : null;

        // Data URIs are capped by the smaller of the options limit and the default provider's own
        // limit. A custom provider or a resolver keeps the options limit.
        long max = options.Limits.MaxDataUriBytes;
        if (_files is DefaultPdfFileProvider @default)
        {
            max = Math.Min(max, @default.MaxDataUriBytes);
        }
        _maxDataUriBytes = max;
    }

    private static DefaultPdfFileProvider DefaultProvider()
        => OperatingSystem.IsBrowser()
            ? new DefaultPdfFileProvider(null, null)
            : DefaultPdfFileProvider.ForWorkingDirectory();

    /// <summary>The reader's name for the messages: the resolver when one is set, otherwise
    /// the file provider.</summary>
    public string Name => _resolver is null ? "the file provider" : "the resolver";

    /// <summary>A template by name: resolver when set; otherwise the provider, appending
    /// <c>.axt</c> when the name has no extension. Data targets decode here. Null: unknown.</summary>
    public async ValueTask<string?> GetTemplateAsync(
        string name, string? version, bool sync, CancellationToken cancellationToken)
    {
        // Data targets are decoded before the resolver is consulted, so a resolver never receives
        // one.
        if (PdfFileReference.KindOf(name) == PdfFileReferenceKind.Data)
        {
            return Text(DefaultPdfFileProvider.Decode(name, _maxDataUriBytes).Data);
        }
        if (_resolver is not null)
        {
            return await _resolver.GetTemplateAsync(name, version, cancellationToken).ConfigureAwait(false);
        }

        // The extension is added only when the name has none: "invoice" reads "invoice.axt", while
        // "invoice.xml" is read as given.
        var defaulted = Path.HasExtension(name) ? name : name + ".axt";
        var data = await ReadAsync(defaulted, sync, cancellationToken).ConfigureAwait(false);
        // A null read stays null, which callers take as an unknown template.
        return data is null ? null : Text(data.Data);
    }

    /// <summary>An image or font; any failure becomes an error instead of a render exception.</summary>
    public async ValueTask<FetchedResource> GetResourceAsync(string reference, bool sync, CancellationToken cancellationToken)
    {
        try
        {
            if (PdfFileReference.KindOf(reference) == PdfFileReferenceKind.Data)
            {
                var decoded = DefaultPdfFileProvider.Decode(reference, _maxDataUriBytes);
                return new FetchedResource(decoded.Data, decoded.MediaType, null, null);
            }
            if (_resolver is not null)
            {
                // A policy declares what it serves; a resolver that does not implement it is
                // asked for every reference it receives.
                if (_resolver is ITemplateResourcePolicy policy && !policy.IsAllowed(reference, out var refusal))
                {
                    return new FetchedResource(null, null, refusal, null);
                }
                return new FetchedResource(
                    await _resolver.GetResourceAsync(reference, cancellationToken).ConfigureAwait(false),
                    null, null, null);
            }
            var data = await ReadAsync(reference, sync, cancellationToken).ConfigureAwait(false);
            return new FetchedResource(data?.Data, data?.MediaType, null, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and not-supported failures become messages. Any other exception,
            // cancellation included, still propagates.
            return new FetchedResource(null, null, null, exception.Message);
        }
    }

    /// <summary>Decodes UTF-8, dropping a BOM.</summary>
    public static string Text(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        // GetString keeps a leading BOM as U+FEFF, so its three bytes are sliced off first.
        return Utf8.GetString(span.StartsWith(Utf8Bom) ? span[3..] : span);
    }

    /// <summary>
    /// The sync flag picks the blocking read. The null-forgiving access holds because this is
    /// reached only without a resolver.
    /// </summary>
    private async ValueTask<PdfFileData?> ReadAsync(string reference, bool sync, CancellationToken cancellationToken)
        => sync
            ? _files!.Read(reference)
            : await _files!.ReadAsync(reference, cancellationToken).ConfigureAwait(false);

    private static ReadOnlySpan<byte> Utf8Bom => new byte[] { 0xEF, 0xBB, 0xBF };

    private static readonly UTF8Encoding Utf8 = new(false);
}
