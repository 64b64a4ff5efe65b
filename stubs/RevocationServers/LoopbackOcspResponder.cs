// Stand-in wrapper: runs Debian's `openssl ocsp` responder on loopback for tests. The responder is the
// real one; this only writes its certificate database and starts and stops the process.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Stubs;

/// <summary>An OCSP responder (<c>openssl ocsp</c>) on 127.0.0.1 that answers for one issuer's certificates.</summary>
public sealed class LoopbackOcspResponder : IDisposable
{
    private readonly Process _process;
    private readonly string _folder = Directory.CreateTempSubdirectory("ocsp-").FullName;

    /// <param name="issuer">The issuer, with its RSA private key; it signs the responses itself.</param>
    /// <param name="good">Certificates the responder reports as good.</param>
    /// <param name="revoked">Certificates the responder reports as revoked.</param>
    public LoopbackOcspResponder(int port, X509Certificate2 issuer, IEnumerable<X509Certificate2> good, IEnumerable<X509Certificate2> revoked)
    {
        Port = port;
        File.WriteAllText(Path.Combine(_folder, "ca.crt"), issuer.ExportCertificatePem());
        using (RSA key = issuer.GetRSAPrivateKey()!)
            File.WriteAllText(Path.Combine(_folder, "ca.key"), key.ExportPkcs8PrivateKeyPem());
        // The database of `openssl ca`: status, expiry, revocation date, serial, file, subject.
        var lines = good.Select(c => Entry(c, null)).Concat(revoked.Select(c => Entry(c, DateTimeOffset.UtcNow.AddMinutes(-10))));
        File.WriteAllText(Path.Combine(_folder, "index.txt"), string.Concat(lines));
        File.WriteAllText(Path.Combine(_folder, "index.txt.attr"), "unique_subject = no\n");

        _process = Process.Start(new ProcessStartInfo("openssl",
            ["ocsp", "-index", Path.Combine(_folder, "index.txt"), "-port", port.ToString(CultureInfo.InvariantCulture),
             "-rsigner", Path.Combine(_folder, "ca.crt"), "-rkey", Path.Combine(_folder, "ca.key"),
             "-CA", Path.Combine(_folder, "ca.crt"), "-ignore_err"])
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        })!;
        WaitUntilListening();
    }

    /// <summary>The port the responder listens on.</summary>
    public int Port { get; }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_folder, true);
    }

    private static string Entry(X509Certificate2 certificate, DateTimeOffset? revokedAt)
    {
        string Time(DateTimeOffset t) => t.UtcDateTime.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";
        string subject = "/" + string.Join("/", certificate.SubjectName.Name.Split(", ").Reverse());
        return $"{(revokedAt is null ? "V" : "R")}\t{Time(certificate.NotAfter)}\t{(revokedAt is { } at ? Time(at) : "")}\t{certificate.SerialNumber}\tunknown\t{subject}\n";
    }

    private void WaitUntilListening()
    {
        // The responder says so on its error stream once it listens; a probe connection would hold it up,
        // since it serves one connection at a time.
        var listening = Task.Run(() =>
        {
            while (_process.StandardError.ReadLine() is { } line)
                if (line.StartsWith("ACCEPT", StringComparison.Ordinal) || line.Contains("waiting for OCSP client connections", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        });
        if (!listening.Wait(TimeSpan.FromSeconds(10)) || !listening.Result)
            throw new InvalidOperationException("openssl ocsp did not start listening.");
    }
}
