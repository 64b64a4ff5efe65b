using System.Globalization;
using System.Net;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Fetches a document from an <c>http</c>/<c>https</c> address, size-capped
/// as the body arrives.
/// </summary>
/// <remarks>
/// A site may answer but not allow other pages to read its files; the
/// wording of the error then says so rather than reporting a missing
/// template.
/// </remarks>
public sealed class HttpTemplateLoader : IUrlTemplateLoader
{
    /// <summary>
    /// Shared across loads.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedClient = new(() => new HttpClient
    {
        // A template is small; a server that stops answering should not
        // leave the user waiting on it.
        Timeout = TimeSpan.FromSeconds(30)
    });

    /// <summary>A template is far smaller; anything past this is not read.</summary>
    public const long MaxBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Never disposed here: the shared client lives as long as the process, and an injected one
    /// stays the caller's.
    /// </summary>
    private readonly HttpClient client;

    /// <summary>
    /// One lazily created client serves every default loader instead of each opening its own
    /// connections.
    /// </summary>
    public HttpTemplateLoader() : this(SharedClient.Value)
    {
    }

    public HttpTemplateLoader(HttpClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        this.client = client;
    }

    public async Task<OpenedFile> LoadAsync(
        Uri address, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(address);
        // IsAbsoluteUri is checked first because Scheme throws on a relative URI.
        if (!address.IsAbsoluteUri
            || (address.Scheme != Uri.UriSchemeHttps
                && address.Scheme != Uri.UriSchemeHttp))
        {
            // Every failure here surfaces as IOException, so callers need only one catch.
            throw new IOException($"Only http and https addresses can be opened: {address}");
        }

        // The file's name, derived once for every use below.
        string name = NameOf(address);

        try
        {
            // Headers only first — the declared length, when there is one,
            // is the answer to "is this too large" without paying for the
            // body (and the cap does not depend on the server declaring
            // one; the reader below is the real check).
            using HttpResponseMessage response = await client
                .GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Rejected before any body is read, e.g. "The server answered 404 (not found) for …".
            if (!response.IsSuccessStatusCode)
            {
                throw new IOException(string.Create(CultureInfo.InvariantCulture,
                    $"The server answered {(int)response.StatusCode}{Reason(response.StatusCode)} for {address}."));
            }
            // A declared length over the cap is an error up here, not after
            // the body has arrived.
            long? declared = response.Content.Headers.ContentLength;
            // A missing Content-Length is null, the comparison is false, and the limited reader
            // alone enforces the cap.
            if (declared > MaxBytes)
            {
                throw new FileTooLargeException(name, MaxBytes);
            }

            // With ResponseHeadersRead the body has not been buffered yet; this stream reads it
            // from the network.
            Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                byte[] content = await LimitedStreamReader.ReadAllAsync(
                    stream, name, MaxBytes, cancellationToken).ConfigureAwait(false);
                // The folder is the address's: relative images then resolve
                // where the server serves them from, which is as close to
                // "next to the file" as a URL gets.
                return new OpenedFile(name, content) { Folder = FolderOf(address) };
            }
            finally
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (HttpRequestException ex)
        {
            // The cause-named failure: a site that answers without allowing
            // other pages to read the answer is not a missing template.
            throw new IOException(
                $"Cannot download {address}: {ex.Message} The site may not allow other pages to read its files.", ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's own timeout fired, rather than the caller's
            // cancellation.
            throw new IOException($"The download of {address} took too long.", ex);
        }
    }

    /// <summary>The file name out of a URL's path — its last segment, or a
    /// default when that is empty or not a valid file name.</summary>
    public static string NameOf(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Unescaped first, so "/t/My%20Report.axt" gives "My Report.axt", and an encoded slash
        // splits the name: "/a/b%2Fc.axt" gives "c.axt".
        string path = Uri.UnescapeDataString(address.AbsolutePath);
        int cut = path.LastIndexOf('/');
        string name = cut < 0 ? path : path[(cut + 1)..];
        return name.Length == 0
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.IndexOfAny(['\\', ':']) >= 0
                ? "template.axt"
                : name;
    }

    /// <summary>
    /// Everything up to the file name's slash — what relative addresses in
    /// the document resolve against.
    /// </summary>
    private static string FolderOf(Uri address)
    {
        string prefix = address.GetLeftPart(UriPartial.Path);
        int cut = prefix.LastIndexOf('/');
        return cut < 0 ? prefix : prefix[..cut];
    }

    /// <summary>The status reason when the server gave one worth reporting.</summary>
    private static string Reason(HttpStatusCode code) => code switch
    {
        HttpStatusCode.NotFound => " (not found)",
        HttpStatusCode.Forbidden => " (forbidden)",
        HttpStatusCode.Unauthorized => " (sign-in needed)",
        _ => string.Empty,
    };
}
