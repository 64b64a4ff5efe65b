using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

internal static partial class CertificatePathRules
{
    /// <summary>
    /// The violations of one path, end entity first and trust anchor last (RFC 5280 §6.1): an unknown
    /// critical extension, an issuer that is not a CA or may not sign certificates, a path longer than
    /// an issuer allows, a name outside an issuer's name constraints, a signer whose key may not sign,
    /// and the certificate policies. <paramref name="policiesMet"/> tells whether the path is valid for
    /// one of <paramref name="requiredPolicies"/>, or for any policy when none is required.
    /// </summary>
    /// <exception cref="AsnContentException">An extension the rules read cannot be decoded.</exception>
    public static List<string> Check(
        IReadOnlyList<X509Certificate2> path,
        bool signer,
        IReadOnlyList<string>? requiredPolicies,
        out bool policiesMet)
    {
        var problems = new List<string>();
        int n = path.Count - 1;

        // The trust anchor is an input, not a certificate of the path: only the certificates below it
        // are checked, from the one it issued down to the end entity.
        var constraints = new List<(NameConstraints Constraints, bool Critical)>();
        int? remaining = null;
        for (int i = n - 1; i >= 0; i--)
        {
            X509Certificate2 certificate = path[i];
            X509Certificate2 issuer = path[i + 1];
            string subject = certificate.Subject;

            if (UnknownCriticalExtension(certificate) is { } unknown)
                problems.Add($"InvalidExtension: The certificate \"{subject}\" has the critical extension {unknown}, which is not recognised.");

            // Every issuer, the anchor included, must be a CA that may sign certificates.
            if (!IsAuthority(issuer))
                problems.Add($"InvalidBasicConstraints: \"{issuer.Subject}\" issued a certificate but is not a CA.");
            if (KeyUsageOf(issuer) is { } issuerUsage && (issuerUsage & X509KeyUsageFlags.KeyCertSign) == 0)
                problems.Add($"NotValidForUsage: The key usage of \"{issuer.Subject}\" does not allow signing certificates.");

            // Below an issuer below the anchor, the certificates count towards its path length.
            if (i < n - 1)
            {
                X509Certificate2 above = path[i + 1];
                if (!IsSelfIssued(above))
                {
                    if (remaining is <= 0)
                        problems.Add($"InvalidBasicConstraints: The path below \"{above.Subject}\" is longer than an issuer's path length allows.");
                    remaining = remaining is { } r ? r - 1 : null;
                }

                if (PathLengthOf(above) is { } limit && (remaining is null || limit < remaining))
                    remaining = limit;
            }

            // The name constraints of every issuer below the anchor hold for the certificates under
            // it; a self-issued intermediate is exempt.
            if (i == 0 || !IsSelfIssued(certificate))
                foreach (var (nameConstraints, critical) in constraints)
                    if (nameConstraints.Violation(certificate, critical) is { } violation)
                        problems.Add($"HasNotPermittedNameConstraint: The certificate \"{subject}\" breaks a name constraint: {violation}");

            if (i > 0 && certificate.Extensions[NameConstraintsOid] is { } extension)
                constraints.Add((NameConstraints.Read(extension.RawData), extension.Critical));
        }

        // A signing certificate's key must be allowed to make signatures.
        if (signer && path.Count > 0 && KeyUsageOf(path[0]) is { } usage
            && (usage & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
            problems.Add($"NotValidForUsage: The key usage of \"{path[0].Subject}\" does not allow signing.");

        var policy = CertificatePolicyTree.Process(path, requiredPolicies);
        if (policy.Problem is { } problem)
            problems.Add(problem);
        policiesMet = policy.Problem is null && (requiredPolicies is not { Count: > 0 } || policy.AuthorityPolicies.Count > 0);
        return problems;
    }

    private static bool IsAuthority(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[BasicConstraintsOid];
        if (extension is null) return false;
        try { return new X509BasicConstraintsExtension(extension, extension.Critical).CertificateAuthority; }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }
}
