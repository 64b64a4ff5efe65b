// Stand-in: a time-stamping authority (RFC 3161) on loopback, for tests. It answers time-stamp
// queries posted over HTTP by handing them to Debian's `openssl ts -reply`, which does the real work:
// it signs a TSTInfo over the query's imprint with the authority's key. Certificates are made here.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Stubs;

/// <summary>An RFC 3161 time-stamping authority on 127.0.0.1, backed by <c>openssl ts -reply</c>.</summary>
public sealed class LoopbackTimestampAuthority : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("tsa-").FullName;
    private readonly Task _serving;

    public LoopbackTimestampAuthority()
    {
        using var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=Loopback Test Root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        Root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        using var tsaKey = RSA.Create(2048);
        var tsaRequest = new CertificateRequest("CN=Loopback Test TSA", tsaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        tsaRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
        tsaRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        using var tsa = tsaRequest.Create(Root, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(6), [1, 2, 3, 4]);
        Authority = X509CertificateLoader.LoadCertificate(tsa.RawData);

        File.WriteAllText(Path.Combine(_folder, "tsa.crt"), Authority.ExportCertificatePem());
        File.WriteAllText(Path.Combine(_folder, "tsa.key"), tsaKey.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(_folder, "root.crt"), Root.ExportCertificatePem());
        File.WriteAllText(Path.Combine(_folder, "serial"), "01\n");
        File.WriteAllText(Path.Combine(_folder, "tsa.cnf"), $"""
            [ tsa ]
            default_tsa = loopback
            [ loopback ]
            dir = {_folder}
            serial = $dir/serial
            signer_cert = $dir/tsa.crt
            certs = $dir/root.crt
            signer_key = $dir/tsa.key
            signer_digest = sha256
            default_policy = 1.2.3.4.1
            digests = sha256, sha384, sha512
            accuracy = secs:1
            ordering = no
            tsa_name = no
            ess_cert_id_chain = no
            ess_cert_id_alg = sha256
            """);

        int port = FreePort();
        Endpoint = new Uri($"http://127.0.0.1:{port}/tsa");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    /// <summary>Where queries are posted.</summary>
    public Uri Endpoint { get; }

    /// <summary>The root the authority's certificate is issued by.</summary>
    public X509Certificate2 Root { get; }

    /// <summary>The authority's certificate.</summary>
    public X509Certificate2 Authority { get; }

    public void Dispose()
    {
        _listener.Close();
        try { _serving.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        Directory.Delete(_folder, true);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

            // Requests are served one at a time, and nothing checks the method, the path or the
            // application/timestamp-query content type that RFC 3161's HTTP transport names:
            // whatever body arrives is written out and handed to openssl as the query.
            string query = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".tsq");
            string reply = Path.ChangeExtension(query, ".tsr");
            using (var file = File.Create(query))
                await context.Request.InputStream.CopyToAsync(file);

            var start = new ProcessStartInfo("openssl", ["ts", "-reply", "-config", Path.Combine(_folder, "tsa.cnf"), "-queryfile", query, "-out", reply])
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start)!)
            {
                await process.WaitForExitAsync();
                context.Response.StatusCode = process.ExitCode == 0 && File.Exists(reply) ? 200 : 500;
            }

            if (context.Response.StatusCode == 200)
            {
                context.Response.ContentType = "application/timestamp-reply";
                byte[] body = await File.ReadAllBytesAsync(reply);
                await context.Response.OutputStream.WriteAsync(body);
            }

            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
