/*
 * Checks the signing certificate's policy data against what the validation options ask for and
 * returns one message, prefixed PolicyMismatch, for each demand it fails; an empty list means
 * nothing the options ask is missing.
 */
namespace Garrarix.Pdf.Signatures;

public static partial class PdfSignatureValidator
{
    /// <summary>
    /// What the options ask of the signing certificate's policies, qualification and extended key usage
    /// that it does not give.
    /// </summary>
    private static List<string> PolicyProblems(PdfCertificatePolicyInfo policy, PdfSignatureValidationOptions options)
    {
        var problems = new List<string>();
        if (options.RequiredCertificatePolicies is { Count: > 0 } required && !policy.Policies.Any(required.Contains))
            problems.Add($"PolicyMismatch: The certificate asserts none of the required certificate policies ({string.Join(", ", required)}).");
        if (options.RequireQualifiedCertificate && !policy.IsQualified)
            problems.Add("PolicyMismatch: The signing certificate is not a qualified certificate (no QcCompliance statement).");
        // An empty extended key usage list puts no limit on usage, so this fails only for a
        // non-empty list that neither allows document signing nor holds the any-usage value.
        if (options.RequireDocumentSigningUsage && policy.ExtendedKeyUsages.Count > 0 && !policy.AllowsDocumentSigning
            && !policy.ExtendedKeyUsages.Contains(PdfCertificatePolicyInfo.AnyExtendedKeyUsage))
            problems.Add("PolicyMismatch: The certificate's extended key usage does not allow document signing.");
        return problems;
    }
}
