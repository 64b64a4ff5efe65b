using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf;

/// <summary>How a file is opened: its password or certificate, how lenient the parser is, its limits and extra filters.</summary>
public sealed record PdfOpenOptions
{
    /// <summary>The options used when none are given.</summary>
    public static PdfOpenOptions Default { get; } = new();

    /// <summary>The user or owner password of an encrypted file.</summary>
    public string? Password { get; init; }

    /// <summary>A certificate with its private key, for a file encrypted for certificate holders.</summary>
    public X509Certificate2? Certificate { get; init; }

    /// <summary>
    /// Opens the recipient structures of a certificate-encrypted file with a key held elsewhere:
    /// it returns the decrypted content of the structure meant for it, or null.
    /// </summary>
    public Func<IReadOnlyList<byte[]>, byte[]?>? ExternalRecipients { get; init; }

    /// <summary>Whether files encrypted with RC4 or 40-bit keys may be opened.</summary>
    public bool AllowLegacyEncryption { get; init; }

    /// <summary>Whether damage is repaired (the default) or refused.</summary>
    public ParseMode Mode { get; init; } = ParseMode.Lenient;

    /// <summary>The resource limits the file is read under.</summary>
    public PdfLimits Limits { get; init; } = PdfLimits.Default;

    /// <summary>Filters tried before the built-in ones, such as a JBIG2 or JPEG 2000 decoder.</summary>
    public IReadOnlyList<IPdfStreamFilter> Filters { get; init; } = [];

    /// <summary>Makes the AES ciphers.</summary>
    internal AesCipherFactory? AesFactory { get; init; }

    internal bool HasPassword => Password is not null;

    internal bool HasCertificate => Certificate is not null || ExternalRecipients is not null;

    internal ReadOnlySpan<char> PasswordSpan => Password;
}
