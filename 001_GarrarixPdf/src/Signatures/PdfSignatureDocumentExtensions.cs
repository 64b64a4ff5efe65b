using System.Runtime.Versioning;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Signatures;

/// <summary>Signing an opened document with an external signer.</summary>
[UnsupportedOSPlatform("browser")]
public static class PdfSignatureDocumentExtensions
{
    /// <summary>Signs a document opened with <see cref="PdfDocument.Open(System.ReadOnlySpan{byte},Garrarix.Pdf.Document.PdfOpenOptions?)"/>.</summary>
    /// <param name="document">The opened document — its revision list is the one being signed over.</param>
    /// <param name="request">What to sign and how.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    /// <returns>The signed file.</returns>
    /// <exception cref="LicenseRequiredException">
    /// No license that grants <see cref="LicensedFeature.Signing"/> is installed.
    /// </exception>
    /// <exception cref="ArgumentException">The field is already signed, or missing.</exception>
    public static Task<byte[]> SignAsync(
        this PdfDocument document,
        PdfSignatureRequest request,
        CancellationToken cancellationToken = default)
    {
        // The request is checked before ToArray does the work of saving.
        ArgumentNullException.ThrowIfNull(request);
        // The document is saved incrementally, so the signature covers the source as it was read
        // plus what was added to it.
        byte[] source = document.ToArray(PdfDocumentSaveOptions.Incremental);

        // An original whose cross-reference had to be repaired at open is one a validator sees
        // changed root to root, whatever was thereafter added; the signer says so in full here,
        // where the document is still the thing that knows.
        if (document.File.WasRepaired && request.OnDiagnostic is not null)
        {
            request.OnDiagnostic.Invoke("Repaired: the file was repaired on open, so the signature follows a repairing update that rewrites every object. A validator that compares revisions can list every object as changed after an earlier signature.");
            request = request with { OnDiagnostic = null }; // The signer would repeat it.
        }

        // A file opened under a password is signed under one too.
        PdfOpenOptions options = document.File.ReopenOptions(request.OpenOptions);
        // The request is copied only when ReopenOptions returns a different instance.
        if (!ReferenceEquals(options, request.OpenOptions))
        {
            request = request with { OpenOptions = options };
        }

        // The signer receives bytes already saved, so later changes to the document do not affect
        // this signature.
        return PdfSigner.SignAsync(source, request, cancellationToken);
    }

    /// <summary>Signs a document and writes the signed file to a stream.</summary>
    /// <param name="document">The opened document.</param>
    /// <param name="request">What to sign and how.</param>
    /// <param name="output">The stream written; it is left open.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    public static async Task SignAsync(
        this PdfDocument document,
        PdfSignatureRequest request,
        Stream output,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        // The whole signed file is held in memory before anything is written. Cancelling between
        // the two awaits leaves the output untouched.
        byte[] bytes = await SignAsync(document, request, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }
}
