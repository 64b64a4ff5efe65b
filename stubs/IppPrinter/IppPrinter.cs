// Stand-in: an IPP printer (RFC 8011) on the loopback address, for running PdfPrint without a printer.
// It answers Print-Job, Get-Printer-Attributes and Get-Job-Attributes over HTTP, keeps the documents it
// is sent, and prints nothing. Debian's ippeveprinter needs DNS-SD, which a test machine lacks.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Garrarix.Pdf.Stubs;

/// <summary>
/// A printer on 127.0.0.1 that takes IPP requests and keeps each job it accepts.
/// </summary>
public sealed class IppPrinter : IDisposable
{
    private const byte OperationGroup = 0x01, JobGroup = 0x02, End = 0x03, PrinterGroup = 0x04;
    private const byte Integer = 0x21, Enum = 0x23, Text = 0x41, Name = 0x42, Keyword = 0x44, Uri = 0x45,
        Charset = 0x47, Language = 0x48, MimeType = 0x49;

    private readonly HttpListener _listener = new();
    private readonly List<IppJob> _jobs = [];
    private readonly Task _loop;

    private IppPrinter(int port, IReadOnlyList<string> formats)
    {
        Port = port;
        DocumentFormats = formats;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>The port the printer listens on.</summary>
    public int Port { get; }

    /// <summary>The address to print to.</summary>
    public System.Uri Address => new($"ipp://127.0.0.1:{Port}/ipp/print");

    /// <summary>The document formats the printer takes.</summary>
    public IReadOnlyList<string> DocumentFormats { get; }

    /// <summary>The jobs accepted so far.</summary>
    public IReadOnlyList<IppJob> Jobs { get { lock (_jobs) return [.. _jobs]; } }

    /// <summary>Starts a printer on a free loopback port that takes <paramref name="formats"/>
    /// (<c>application/pdf</c> when none are given).</summary>
    public static IppPrinter Start(params string[] formats)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new IppPrinter(port, formats.Length == 0 ? ["application/pdf"] : formats);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var answer = Answer(body.ToArray());
            context.Response.ContentType = "application/ipp";
            context.Response.ContentLength64 = answer.Length;
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    /// <summary>The response to one request.</summary>
    private byte[] Answer(byte[] request)
    {
        if (request.Length < 8)
            return Response(0x0400, 0, "The request is too short.", null);
        // The version bytes are never read, and the request is not checked for the
        // attributes-charset and attributes-natural-language attributes that RFC 8011 requires
        // first. A real IPP printer rejects a request without them with a bad-request status; here
        // it is answered like any other.
        var operation = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(2));
        var requestId = BinaryPrimitives.ReadInt32BigEndian(request.AsSpan(4));
        var (attributes, documentAt) = Read(request);
        switch (operation)
        {
            case 0x0002: // Print-Job
                // A Print-Job without document-format falls back to application/octet-stream. A
                // real printer uses its document-format-default instead. With the default formats,
                // such a job is refused with status 0x040A.
                var format = attributes.GetValueOrDefault("document-format") ?? "application/octet-stream";
                if (!DocumentFormats.Contains(format))
                    return Response(0x040A, requestId, "The printer does not take " + format + ".", null);
                IppJob job;
                lock (_jobs)
                {
                    job = new IppJob(_jobs.Count + 1, attributes.GetValueOrDefault("job-name"), format, attributes, request[documentAt..]);
                    _jobs.Add(job);
                }
                return Response(0x0000, requestId, null, JobGroupOf(job));
            case 0x0009: // Get-Job-Attributes
                var found = int.TryParse(attributes.GetValueOrDefault("job-id"), out var id)
                    ? Jobs.FirstOrDefault(j => j.Id == id) : null;
                return found is null
                    ? Response(0x0406, requestId, "There is no such job.", null)
                    : Response(0x0000, requestId, null, JobGroupOf(found));
            case 0x000B: // Get-Printer-Attributes
                var printer = new MemoryStream();
                printer.WriteByte(PrinterGroup);
                Write(printer, Name, "printer-name", "Stand-in");
                Write(printer, Text, "printer-make-and-model", "Garrarix IPP stand-in");
                Write(printer, Enum, "printer-state", 3);
                Write(printer, Keyword, "printer-state-reasons", "none");
                for (var i = 0; i < DocumentFormats.Count; i++)
                    Write(printer, MimeType, i == 0 ? "document-format-supported" : "", DocumentFormats[i]);
                Write(printer, Keyword, "sides-supported", "one-sided");
                Write(printer, Keyword, "media-supported", "iso_a4_210x297mm");
                return Response(0x0000, requestId, null, printer.ToArray());
            default:
                return Response(0x0501, requestId, "The operation is not supported.", null);
        }
    }

    private byte[] JobGroupOf(IppJob job)
    {
        var group = new MemoryStream();
        group.WriteByte(JobGroup);
        Write(group, Integer, "job-id", job.Id);
        Write(group, Uri, "job-uri", $"ipp://127.0.0.1:{Port}/ipp/print/{job.Id}");
        // Nothing is printed, so a job is done as soon as it is taken.
        Write(group, Enum, "job-state", 9);
        Write(group, Keyword, "job-state-reasons", "job-completed-successfully");
        return group.ToArray();
    }

    /// <summary>The request's attributes by name (integers in decimal), and where its document starts.</summary>
    private static (Dictionary<string, string> Attributes, int DocumentAt) Read(byte[] request)
    {
        var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
        var at = 8;
        while (at < request.Length)
        {
            var tag = request[at++];
            if (tag == End)
                break;
            if (tag < 0x10)
                continue;
            var nameLength = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(at));
            var name = Encoding.UTF8.GetString(request, at + 2, nameLength);
            at += 2 + nameLength;
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(at));
            var value = request.AsSpan(at + 2, valueLength);
            at += 2 + valueLength;
            // An additional value, which has an empty name, is skipped. Attributes from every
            // group are merged into one map, where a later one with the same name replaces an
            // earlier one. So a multi-valued attribute keeps only its first value, unlike a real
            // printer, which reads them all.
            if (name.Length > 0)
                attributes[name] = tag is Integer or Enum && value.Length == 4
                    ? BinaryPrimitives.ReadInt32BigEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : Encoding.UTF8.GetString(value);
        }
        return (attributes, Math.Min(at, request.Length));
    }

    private static byte[] Response(int status, int requestId, string? message, byte[]? group)
    {
        var response = new MemoryStream();
        Span<byte> header = stackalloc byte[8];
        header[0] = 1;
        header[1] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], (ushort)status);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], requestId);
        response.Write(header);
        response.WriteByte(OperationGroup);
        Write(response, Charset, "attributes-charset", "utf-8");
        Write(response, Language, "attributes-natural-language", "en");
        if (message is not null)
            Write(response, Text, "status-message", message);
        if (group is not null)
            response.Write(group);
        response.WriteByte(End);
        return response.ToArray();
    }

    private static void Write(MemoryStream buffer, byte tag, string name, string value) =>
        Write(buffer, tag, name, Encoding.UTF8.GetBytes(value));

    private static void Write(MemoryStream buffer, byte tag, string name, int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        Write(buffer, tag, name, bytes);
    }

    private static void Write(MemoryStream buffer, byte tag, string name, byte[] value)
    {
        var nameBytes = Encoding.UTF8.GetBytes(name);
        Span<byte> length = stackalloc byte[2];
        buffer.WriteByte(tag);
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)nameBytes.Length);
        buffer.Write(length);
        buffer.Write(nameBytes);
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)value.Length);
        buffer.Write(length);
        buffer.Write(value);
    }

    /// <summary>Stops listening.</summary>
    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
