using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>What <see cref="PdfSignatureValidator"/> checks about XML signatures that embed their own
/// certificates: the ETSI electronic signatures of a Facturae invoice, in practice.</summary>
public sealed record AdesValidationOptions
{
    /// <summary>Additional roots of trust for XML signatures, tried after
    /// <see cref="Pki.PkiConfiguration.TrustedCertificateAuthorities"/>. Empty by default:
    /// a signature that chains to none of the roots is reported rather than trusted, because
    /// nearly any certificate can sign an invoice.</summary>
    public IReadOnlyList<X509Certificate2> TrustedRoots
    {
        get => field;
        init;
    } = [];

    /// <summary>
    /// Trust anchors for XML signatures, checked before
    /// <see cref="TrustedRoots" />. A trusted intermediate established the
    /// chain; without <see cref="CheckChain"/> it is the trust decision, so
    /// name it narrowly. Empty by default.
    /// </summary>
    public IReadOnlyList<SignatureTrustAnchor> TrustAnchors
    {
        get => field;
        init;
    } = [];

    /// <summary>
    /// Build and verify a chain instead of assuming the anchor is a root. Disable only when the
    /// anchored certificate itself is being pinned.
    /// </summary>
    public bool CheckChain
    {
        get;
        init;
    } = true;

    /// <summary>Instant at which the chain must be valid. When null the chain is checked as of
    /// the signing instant reported <i>by the signer</i> (the embedded
    /// <c>SigningTime</c>, or the RFC 3161 token when one signs the value), and falls back to
    /// <see cref="DateTimeOffset.UtcNow"/> only when neither is declared. Trusting the embedded
    /// declaration is necessary - chain-building revocation (CRL/OCSP)
    /// cannot otherwise judge a document signed in the past. An embedded
    /// qualifying-property application time is carried as evidence, but cannot by itself prove
    /// that a chain was valid when the signature was made.</summary>
    public DateTimeOffset? ValidationTime
    {
        get;
        init;
    }

    /// <summary>Whether trust anchors and EstablishedBy certificates can be retrieved by their
    /// AIA certificate locations. Disabled by default so offline validation remains deterministic.</summary>
    public bool AllowCertificateDownloads
    {
        get;
        init;
    }

    /// <summary>Otherwise a correct chain for an ancient SHA-1 certificate passes without saying so. When set, every
    /// certificate that actually built the chain and isn't one of the caller's own trust anchors,
    /// plus any weakness declared on <c>SignatureMethod</c>/<c>DigestMethod</c>, is reported as a
    /// finding.</summary>
    public bool RejectWeakAlgorithms
    {
        get;
        init;
    }

    /// <summary>Certificate-policy OIDs the certificate that followed the chain must assert. Set
    /// this to a jurisdiction's policy for advanced electronic signatures or seals, or to
    /// <c>0.4.0.1456.1.1</c> (ETSI qualified signature)
    /// / <c>0.4.0.1456.1.2</c> (ETSI qualified seal).
    /// </summary>
    public IReadOnlyList<string> RequiredCertificatePolicies
    {
        get => field;
        init;
    } = [];

    /// <summary>Whether the signing certificate itself must carry an ETSI <c>QcCompliance</c> statement - a qualifying
    /// certificate - rather than just any qualifying certificate below it in the chain.</summary>
    public bool RequireQualifiedCertificate
    {
        get;
        init;
    }

    /// <summary>A verification certificate the signature may reference as
    /// <c>ds:KeyInfo/KeyValue</c> instead of embedding an <c>X509Certificate</c>. The
    /// <c>KeyInfo</c> is unsigned, so without an explicit pin the reference must
    /// resolve inside the same envelope; an embedded certificate still wins.</summary>
    public IReadOnlyList<X509Certificate2> ExtraCertificates
    {
        get => field;
        init;
    } = [];

    /// <summary>Signature policies trusted when a signature names one; the Facturae 3.1 policy
    /// is built in already. A policy token is opaque and changes algorithm and transform lists,
    /// so the default knows only that one.
    /// </summary>
    public IReadOnlyList<XmlSignaturePolicy> KnownPolicies
    {
        get => field;
        init;
    } = [XmlSignaturePolicy.Facturae31];

    /// <summary>Signatures visited before abandoning an invoice. Each one costs RSA (or ECDSA)
    /// verifications plus reference digests over its subtree: <c>UnsignedProperties</c> is
    /// excluded from every reference, so an envelope can repeat that work freely. Sixteen covers
    /// counter-signature chains comfortably; below one is refused at assignment.</summary>
    public int MaxSignatures
    {
        get;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            field = value;
        }
    } = 16;

    /// <summary>The defaults: chain validation against the operating system / PDFium store with
    /// caller-supplied roots added. XML policy and algorithm strictness remain opt-in.</summary>
    public static AdesValidationOptions Default { get; } = new();
}

/// <summary>
/// Signing-algorithm policy, funnelled into the one <c>findings</c>
/// list the rest of validation already reports.
///
/// Deliberately small.
/// </summary>
internal static class AlgorithmPolicy
{
    /// <summary>Reports a SHA-1 digest algorithm.</summary>
    public static void CheckDigest(string oid, string where, List<string> target)
    {
        // Only this exact SHA-1 OID is reported. Every other digest, SHA-256 included, adds no
        // finding.
        if (oid == "1.3.14.3.2.26")
        {
            target.Add(where + ": SHA-1 digest");
        }
    }

    /// <summary>Reports a signature algorithm built on SHA-1, MD5 or MD2.</summary>
    public static void CheckSignature(string oid, string where, List<string> target)
    {
        // Any OID not listed maps to null and adds nothing, so an algorithm this switch doesn't
        // recognise is never reported.
        var name = oid switch
        {
            "1.2.840.113549.1.1.5" => "sha1WithRSAEncryption",
            "1.2.840.10045.4.1"    => "ecdsa-with-SHA1",
            "1.2.840.10040.4.3"    => "dsa-with-sha1",
            "1.2.840.113549.1.1.4" => "md5WithRSAEncryption",
            "1.2.840.113549.1.1.2" => "md2WithRSAEncryption",
            _                      => null,
        };

        if (name is not null)
        {
            target.Add(where + ": " + name + " signature");
        }
    }

    /// <summary>Each link's signature algorithm (a self-signed root's excepted) and, beyond the
    /// signer's own certificate, its public key.</summary>
    [UnsupportedOSPlatform("browser")]
    public static void CheckChain(IReadOnlyList<X509Certificate2> chain, string owner, List<string> target)
    {
        // Index 0 is the signer's certificate and the last entry is the top of the chain. For a
        // leaf, intermediate and self-signed root, keys are checked on the intermediate and the
        // root, and signatures on the leaf and the intermediate.
        for (var i = 0; i < chain.Count; i++)
        {
            var cert = chain[i];
            // Findings name the signer's certificate by owner only. Chain certificates also carry
            // their simple name so a reader can tell them apart.
            var where = i == 0 ? owner + " certificate" : owner + " chain certificate \"" + cert.GetNameInfo(X509NameType.SimpleName, false) + "\"";
            // The signer's own key (index 0) is never checked by this loop.
            if (i > 0)
            {
                CheckKey(cert, where, target);
            }

            // Only a self-signed certificate at the top is exempt. A chain that stops at a
            // certificate that isn't self-signed still has that certificate's signature algorithm
            // checked.
            if (i < chain.Count - 1 || !CertificatePool.IsSelfSigned(cert))
            {
                CheckSignature(cert.SignatureAlgorithm.Value, where, target);
            }
        }
    }

    /// <summary>Key-size minimums (bits) for RSA and ECDSA; weaker keys add a finding.</summary>
    public const int MinRsaBits = 1900;

    /// <inheritdoc cref="MinRsaBits"/>
    public const int MinEcBits = 256;

    /// <summary>Catches an ancient key even when the hash is modern.</summary>
    public static void CheckKey(string kind, int bits, string where, List<string> target)
    {
        // "rsa" and "rsa-pss" share the RSA minimum, so 1024 bits is reported and 2048 passes. A
        // 255-bit elliptic-curve key is reported and a 256-bit one passes. Any other kind string
        // adds nothing.
        if ((kind == "rsa" || kind == "rsa-pss") && bits < MinRsaBits)
        {
            target.Add($"{where}: RSA key of {bits} bits");
        }
        else if (kind == "ec" && bits < MinEcBits)
        {
            target.Add($"{where}: elliptic-curve key of {bits} bits");
        }
    }

    /// <inheritdoc cref="CheckKey(string, int, string, List{string})"/>
    [UnsupportedOSPlatform("browser")]
    public static void CheckKey(X509Certificate2 certificate, string where, List<string> target)
    {
        try
        {
            // RSA is tried first and returns, so an RSA certificate never reaches the ECDSA check.
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa is not null)
            {
                if (rsa.KeySize < MinRsaBits)
                {
                    target.Add($"{where}: RSA key of {rsa.KeySize} bits");
                }

                return;
            }

            // A key that is neither RSA nor ECDSA, DSA for instance, gets null from both getters
            // and adds no finding.
            using var ecdsa = certificate.GetECDsaPublicKey();
            if (ecdsa is not null && ecdsa.KeySize < MinEcBits)
            {
                target.Add($"{where}: elliptic-curve key of {ecdsa.KeySize} bits");
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Unreportable key material is not a weakness finding.
        }
    }
}
