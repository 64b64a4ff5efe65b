using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Formats.Asn1;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Licensing;
using License = Garrarix.Pdf.Licensing.License;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Signatures;

/// <summary>Adds PAdES-conformant digital signatures and time-stamps to a PDF
/// - <b>signing</b> fills a signature field with a detached, incremental CMS signature;
/// - <b>long-term validation</b> adds and extends the <c>/DSS</c> with revocation data;
/// - <b>document time-stamps</b> append a separate <c>DocTimeStamp</c> revision.
/// The result is a new byte[] document; the input is never modified. Encrypted input is allowed
/// when it is opened with its password or certificate and its permissions allow signing.</summary>
[UnsupportedOSPlatform("browser")]
public static class PdfSigner
{
    /// <summary>Placeholder size of a document time-stamp: room for the token of an RFC 3161
    /// timestamping server and its TSA certificate chain.</summary>
    private const int DocumentTimestampReserve = 16 * 1024;

    /// <summary>The default recorded in <see cref="PdfSignatureRequest.OnDiagnostic"/> when the file is repaired.</summary>
    internal const string RepairedDiagnostic = "Repaired: the file was repaired on open, so the signature follows a repairing update that " +
                                                "rewrites every object. A validator that compares revisions can list every object as changed after an earlier signature.";

    #region Signing

    /// <summary>Signs a PDF according to the request: fills the signature field, seals the document with an
    /// incremental update, optionally adds a CMS timestamp (level B-T) and revocation validation data (level B-LT).
    /// Use <see cref="SignAsync(ReadOnlyMemory{byte}, PdfSignatureRequest, CancellationToken)"/> for a
    /// <see cref="ReadOnlyMemory{T}"/> of bytes; a byte array converts to it implicitly.</summary>
    /// <param name="pdf">The document to sign; not modified.</param>
    /// <param name="request">What to sign, how, and with which algorithm and signature level.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The signed PDF.</returns>
    /// <exception cref="ArgumentException">The request is inconsistent, or the named field is not a signature field.</exception>
    /// <exception cref="InvalidOperationException">The field is signed already, or the document's signatures,
    /// locks or seed values do not allow this signature.</exception>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public static async Task<byte[]> SignAsync(
        ReadOnlyMemory<byte> pdf, PdfSignatureRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // A plain signature made with a CertificateSigner at a level below B-LT and without
        // certification needs no license check here. Every other combination does. SignBatchAsync
        // checks the license unconditionally.
        if (request.Level >= PadesLevel.BLT || request.Permissions != null || request.Signer is not CertificateSigner)
        {
            License.Require(LicensedFeature.SignatureWorkflows);
        }
        PendingSignature pending = PrepareSignature(pdf, request, null);
        byte[] raw = await request.Signer.SignHashAsync(pending.Hash, cancellationToken).ConfigureAwait(false);
        return await CompleteAsync(pending, request, raw, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Signs many documents with one request: every file is prepared with its own signature placeholder,
    /// then all their hashes are signed (in a single call when the signer implements <see cref="IBatchSigner"/>,
    /// otherwise one after another), and each file is then completed on its own, exactly as
    /// <see cref="SignAsync(ReadOnlyMemory{byte}, PdfSignatureRequest, CancellationToken)"/> completes one file.</summary>
    /// <param name="pdfs">The documents to sign, in order; unchanged on return.</param>
    /// <param name="request">The signature request, shared by every file.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The signed documents, in the same order as <paramref name="pdfs"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="pdfs"/> or <paramref name="request"/> is null.</exception>
    /// <exception cref="ArgumentException">The request is invalid, or a file's field is not a signature field.</exception>
    /// <exception cref="InvalidOperationException">A file cannot be signed, or the batch signer returned
    /// a wrong number of signature values.</exception>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public static async Task<IReadOnlyList<byte[]>> SignBatchAsync(
        IReadOnlyList<ReadOnlyMemory<byte>> pdfs, PdfSignatureRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdfs);
        ArgumentNullException.ThrowIfNull(request);
        License.Require(LicensedFeature.SignatureWorkflows);
        request.Validate();
        // An empty batch returns without opening or signing anything, but only after Validate, so
        // an invalid request still throws.
        if (pdfs.Count == 0)
        {
            return Array.Empty<byte[]>();
        }

        // Prepare every file: the /ByteRange placeholder is part of the signed data, so every file's own preparation has to
        // finish before its signature exists. This is the same work SignAsync does before it asks the signer.
        PendingSignature[] pending = new PendingSignature[pdfs.Count];
        for (int i = 0; i < pdfs.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            pending[i] = PrepareSignature(pdfs[i], request, i);
        }

        // Sign every file's signed attributes: all at once with a batch signer, otherwise one after another.
        ISigner signer = request.Signer;
        byte[][] signatures = new byte[pending.Length][];
        if (signer is IBatchSigner batch)
        {
            ReadOnlyMemory<byte>[] hashes = new ReadOnlyMemory<byte>[pending.Length];
            for (int i = 0; i < pending.Length; i++)
            {
                hashes[i] = pending[i].Hash;
            }
            IReadOnlyList<byte[]> values = await batch.SignHashesAsync(hashes, cancellationToken).ConfigureAwait(false);
            // A null list counts as zero values. Any count mismatch aborts the batch before any
            // file is completed, because signatures are matched to files by position.
            if (values == null || values.Count != hashes.Length)
            {
                throw new InvalidOperationException(
                    $"The batch signer returned {(values != null ? values.Count : 0)} signature values for {hashes.Length} hashes.");
            }
            for (int i = 0; i < values.Count; i++)
            {
                // A missing value would otherwise reach CompleteAsync as a null signature.
                signatures[i] = values[i] ?? throw new InvalidOperationException($"The batch signer returned no signature value for hash {i}.");
            }
        }
        else
        {
            for (int i = 0; i < pending.Length; i++)
            {
                signatures[i] = await signer.SignHashAsync(pending[i].Hash, cancellationToken).ConfigureAwait(false);
            }
        }

        // Complete every file: timestamp, CMS assembly, DSS and a B-LTA timestamp, exactly as SignAsync completes one file.
        byte[][] results = new byte[pending.Length][];
        for (int i = 0; i < pending.Length; i++)
        {
            // Files are completed one after another. An exception from any file propagates, and
            // none of the already completed results is returned.
            results[i] = await CompleteAsync(pending[i], request, signatures[i], cancellationToken).ConfigureAwait(false);
        }
        return results;
    }

    /// <summary>The <see cref="PdfSignatureRequest.OnDiagnostic"/> message for a file of a batch, carrying its index.</summary>
    internal static string RepairedBatchDiagnostic(int index) => string.Create(CultureInfo.InvariantCulture,
        $"Repaired: file {index} of the batch (zero-based) was repaired on open, so its signature follows a repairing update that " +
        $"rewrites every object. A validator that compares revisions can list every object as changed after an earlier signature.");

    /// <summary>Everything a file needs once a CMS signature has been produced for its hash: the prepared revision without its
    /// signature, the placeholder of its Contents and its signed attributes. SignAsync and SignBatchAsync both prepare files through this, so the
    /// result of each file of a batch is the prepared document a single SignAsync call would create for it.</summary>
    internal sealed record PendingSignature(byte[] Prepared, SignaturePlaceholder Placeholder, byte[] Attributes, byte[] Hash);

    internal static PendingSignature PrepareSignature(ReadOnlyMemory<byte> pdf, PdfSignatureRequest request, int? batchIndex = null)
    {
        ISigner signer = request.Signer;
        // A timestamp client adds room for its token even at level B-B, since the estimate looks
        // only at whether Timestamp is set.
        int reserved = request.ReservedSize ?? EstimateReserve(signer, request.Timestamp != null);
        byte[] prepared;
        int signatureNumber;
        using (PdfDocument document = PdfDocument.Open(pdf, request.OpenOptions))
        {
            PdfSigner.RequireUnlocked(document.File);
            // A new signature field, or the document time-stamp field of level B-LTA, needs the permission to add one.
            if (request.Level == PadesLevel.BLTA || document.Form.Find(request.Field) == null)
            {
                // For B-LTA the document time-stamp field is added later in CompleteAsync, so the
                // Annotate permission is checked now, before anything is signed.
                PdfSigner.RequireUnlocked(document.File, addsField: true);
            }
            // Prepare returns the object number of the new signature dictionary, which is what
            // Locate looks for in the saved bytes.
            signatureNumber = Prepare(document, request, reserved);
            // An incremental save leaves the input bytes as a prefix, so earlier signatures keep
            // covering their ranges.
            prepared = document.ToArray(new PdfDocumentSaveOptions { File = new PdfSaveOptions { Incremental = true } });
            if (document.File.WasRepaired)
            {
                request.OnDiagnostic?.Invoke(batchIndex is { } index ? RepairedBatchDiagnostic(index) : RepairedDiagnostic);
            }
        }

        // The placeholder can only be located after the save, because the offsets of the signature
        // dictionary exist only once the revision is written.
        SignaturePlaceholder placeholder = SignatureCos.Locate(prepared, pdf.Length, reserved, signatureNumber);
        // The ranges in /ByteRange are offsets into the signed revision itself.
        long[] byteRange = SignatureCos.PatchByteRange(prepared, placeholder);
        byte[] signedRanges = SignatureCos.HashRanges(prepared, byteRange, signer.HashAlgorithm);
        // The signer is asked to sign the hash of the CMS signed attributes, which embed the hash
        // of the ranges, not the hash of the ranges directly.
        byte[] attributes = CmsWriter.SignedAttributes(signedRanges, signer.Certificate, signer.HashAlgorithm);
        return new PendingSignature(prepared, placeholder, attributes, CmsAlgorithms.Hash(signer.HashAlgorithm, attributes));
    }

    /// <summary>Completes a prepared signature: requests its timestamp (level B-T), assembles the CMS into the placeholder, applies
    /// validation data (level B-LT) and a closing document time-stamp (level B-LTA). This is the tail every signing entry point shares, so a batch signs
    /// each of its files exactly as SignAsync signs one.</summary>
    internal static async Task<byte[]> CompleteAsync(
        PendingSignature pending, PdfSignatureRequest request, byte[] signature, CancellationToken cancellationToken)
    {
        ISigner signer = request.Signer;
        byte[] timestampToken = [];
        // The B-T timestamp is taken over the hash of the signature value, so it can only be
        // requested after the signer has returned.
        if (request.Level >= PadesLevel.BT)
            timestampToken = await request.Timestamp!.GetTokenAsync(
                    CmsAlgorithms.Hash(request.Timestamp!.HashAlgorithm, signature), cancellationToken)
                .ConfigureAwait(false);

        byte[] prepared = pending.Prepared;
        // The signing certificate is placed first in the certificate list, followed by the chain.
        byte[] cms = CmsWriter.SignedData(signer.Certificate,
            new[] { signer.Certificate }.Concat(signer.Chain).ToArray(),
            signer.HashAlgorithm, signer.KeyType, pending.Attributes, signature, timestampToken);
        // The CMS is written into the prepared buffer itself, so a PendingSignature is changed by
        // completing it and must be completed only once.
        SignatureCos.WriteContents(prepared, pending.Placeholder, cms);

        byte[] result = prepared;
        if (request.Level >= PadesLevel.BLT)
        {
            // The DSS is added as a separate incremental revision after the CMS is in place, so it
            // leaves the signed ranges untouched.
            result = await DssWriter.AddAsync(result, request.Revocation!, signer.Chain, request.OpenOptions, cancellationToken).ConfigureAwait(false);
        }

        if (request.Level == PadesLevel.BLTA)
        {
            // Seal the document with a time-stamp, then add the validation data of that time-stamp.
            result = await DocumentTimestampAsync(result, request.Timestamp!, null, null, request.OpenOptions, cancellationToken).ConfigureAwait(false);
            result = await DssWriter.AddAsync(result, request.Revocation!, signer.Chain, request.OpenOptions, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    #endregion

    #region Long-term validation and document timestamps

    /// <summary>Adds (or extends) the <c>/DSS</c> of a signed document with the validation data the
    /// <see cref="IRevocationSource"/> can fetch. The result is the input plus an incremental update.</summary>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public static Task<byte[]> AddValidationDataAsync(ReadOnlyMemory<byte> pdf, IRevocationSource revocation,
        IEnumerable<X509Certificate2>? extraCertificates = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revocation);
        License.Require(LicensedFeature.SignatureWorkflows);
        return DssWriter.AddAsync(pdf, revocation, extraCertificates ?? [], null, cancellationToken);
    }

    /// <summary>Adds (or extends) the <c>/DSS</c> of a signed document opened through <paramref name="openOptions"/>,
    /// e.g. an encrypted file with its password or certificate.</summary>
    /// <param name="pdf">The signed PDF.</param>
    /// <param name="revocation">The source that fetches certificates, OCSP responses and CRLs.</param>
    /// <param name="extraCertificates">Certificates to include in the DSS as well, e.g. the signing certificate when no signature covers it.</param>
    /// <param name="openOptions">How to open the file; must not be null.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The extended document: the input plus one incremental revision holding the <c>/DSS</c>.</returns>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public static Task<byte[]> AddValidationDataAsync(ReadOnlyMemory<byte> pdf, IRevocationSource revocation,
        IEnumerable<X509Certificate2>? extraCertificates, PdfOpenOptions? openOptions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(revocation);
        ArgumentNullException.ThrowIfNull(openOptions);
        License.Require(LicensedFeature.SignatureWorkflows);
        return DssWriter.AddAsync(pdf, revocation, extraCertificates ?? [], openOptions, cancellationToken);
    }

    /// <summary>Applies a document time-stamp: an incremental update with a new <c>DocTimeStamp</c> field
    /// whose contents is an RFC 3161 token over the hash of the document's byte ranges. Add the validation data of the
    /// timestamping certificate with <see cref="AddValidationDataAsync"/> for B-LTA.</summary>
    /// <param name="pdf">The document.</param>
    /// <param name="timestamp">The timestamping token server.</param>
    /// <param name="field">The name of the new (invisible) timestamp field; by default the first free name of
    /// <c>DocumentTimestamp1</c>, <c>DocumentTimestamp2</c>, ...; a taken name is refused.</param>
    /// <param name="reservedSize">The size of the signature placeholder (room for the TSA's token and certificate chain); default 16 KB.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The timestamped PDF.</returns>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public static async Task<byte[]> AddDocumentTimestampAsync(ReadOnlyMemory<byte> pdf, ITimestampClient timestamp,
        string? field = null, int? reservedSize = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timestamp);
        License.Require(LicensedFeature.SignatureWorkflows);
        return await DocumentTimestampAsync(pdf, timestamp, field, reservedSize, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Applies a document time-stamp to a PDF opened through <paramref name="openOptions"/>,
    /// e.g. an encrypted file with its password or certificate.</summary>
    /// <param name="pdf">The document.</param>
    /// <param name="timestamp">The timestamping token server.</param>
    /// <param name="field">The name of the new (invisible) timestamp field; by default the first free name of
    /// <c>DocumentTimestamp1</c>, <c>DocumentTimestamp2</c>, ...; a taken name is refused.</param>
    /// <param name="reservedSize">The size of the signature placeholder (room for the TSA's token and certificate chain); default 16 KB.</param>
    /// <param name="openOptions">How to open the file; must not be null.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The timestamped PDF.</returns>
    [LicensedFeature(LicensedFeature.SignatureWorkflows)]
    public static async Task<byte[]> AddDocumentTimestampAsync(ReadOnlyMemory<byte> pdf, ITimestampClient timestamp,
        string? field, int? reservedSize, PdfOpenOptions? openOptions, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timestamp);
        ArgumentNullException.ThrowIfNull(openOptions);
        License.Require(LicensedFeature.SignatureWorkflows);
        return await DocumentTimestampAsync(pdf, timestamp, field, reservedSize, openOptions, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<byte[]> DocumentTimestampAsync(ReadOnlyMemory<byte> pdf, ITimestampClient timestamp,
        string? field, int? reservedSize, PdfOpenOptions? openOptions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(timestamp);
        int reserved = reservedSize ?? DocumentTimestampReserve;
        // Placeholders smaller than 1 KB are refused, whether they come from the caller or from
        // the 16 KB default.
        ArgumentOutOfRangeException.ThrowIfLessThan(reserved, 1024, nameof(reservedSize));

        int signatureNumber;
        byte[] prepared;
        using (PdfFile file = PdfFile.Open(pdf, openOptions))
        {
            // Passing true here demands the Annotate permission on encrypted files, because the
            // time-stamp always adds a new field.
            PdfSigner.RequireUnlocked(file, true); // a DocTimeStamp revision adds a new field
            var signature = new PdfDictionary
            {
                { PdfName.Type, SignatureNames.DocTimeStamp },
                { PdfName.Filter, SignatureNames.AdobePpkLite },
                { SignatureNames.SubFilter, SignatureNames.Rfc3161 },
                { SignatureNames.ByteRange, SignatureCos.PlaceholderByteRange() },
                { SignatureNames.Contents, SignatureCos.PlaceholderContents(reserved) }
            };
            PdfReference reference = file.Objects.Add(signature);
            signatureNumber = reference.Id.Number;
            // Without a name, the first DocumentTimestampN not already taken is used. An explicit
            // name that is taken makes AddInvisibleField throw.
            AddInvisibleField(file, field ?? FreeFieldName(file, "DocumentTimestamp"), reference);
            prepared = file.ToArray(new PdfSaveOptions { Incremental = true });
        }

        SignaturePlaceholder placeholder = SignatureCos.Locate(prepared, pdf.Length, reserved, signatureNumber);
        long[] byteRange = SignatureCos.PatchByteRange(prepared, placeholder);
        byte[] signedRanges = SignatureCos.HashRanges(prepared, byteRange, timestamp.HashAlgorithm);
        // The RFC 3161 token is requested over the hash of the ranges, using the client's own hash
        // algorithm, and is stored as Contents unwrapped.
        byte[] token = await timestamp.GetTokenAsync(signedRanges, cancellationToken).ConfigureAwait(false);
        SignatureCos.WriteContents(prepared, placeholder, token);
        return prepared;
    }

    #endregion

    #region Internals

    /// <summary>The document's certification (DocMDP) level (1-3), or null when none.</summary>
    internal static int? CertificationLevel(PdfFile file) => SignatureCos.CertificationLevel(file);

    /// <summary>The DocMDP level (1-3) a signature dictionary applies through its DocMDP transform reference.</summary>
    internal static int? DocMdpLevel(PdfDictionary signature) => SignatureCos.DocMdpLevel(signature);

    private static int Prepare(PdfDocument document, PdfSignatureRequest request, int reserved)
    {
        PdfForm form = document.Form;
        PdfSignatureField field;
        // An existing field must be an unsigned signature field. Any other kind of field is an
        // argument error, and a signed field is a state error.
        if (form.Find(request.Field) is { } existing)
        {
            if (existing is not PdfSignatureField signatureField)
            {
                throw new ArgumentException("The field \"" + request.Field + "\" is not a signature field.", nameof(request));
            }
            if (signatureField.IsSigned)
            {
                throw new InvalidOperationException("The field \"" + request.Field + "\" is signed already.");
            }
            field = signatureField;
        }
        else
        {
            // A name that is not a field becomes an empty signature field, visible on the request's page.
            if (request.PageIndex >= document.Pages.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(request), request.PageIndex,
                    $"The document has {document.Pages.Count} pages; PageIndex is out of range.");
            }
            field = form.AddSignatureField(request.Field, document.Pages[request.PageIndex], request.Rectangle.GetValueOrDefault());
        }

        int? existingCertification = CertificationLevel(document.File);
        // Levels 2 and 3 still allow further signatures, subject to the lock and order checks that
        // follow.
        if (existingCertification == 1)
        {
            throw new InvalidOperationException("The document is certified with DocMDP level 1 (no changes); it cannot be signed again.");
        }
        List<SignatureEntry> existingSignatures = SignatureCos.Enumerate(document.File);
        // Even without certification, any earlier signature whose own lock forbids all changes
        // blocks signing.
        SignatureEntry? locked = existingSignatures.FirstOrDefault(e => WorkflowCos.AppliedLock(e.Signature).Document == DocMdp.NoChanges);
        if (locked != null)
        {
            throw new InvalidOperationException(
                "The signature in \"" + locked.FieldName + "\" locked the document (no changes); it cannot be signed again.");
        }
        // Order and field-lock checks run before seed values, so a refused order is reported even
        // when the seed values would also refuse.
        CheckOrder(document, field);
        CheckLockedFields(document.File, existingSignatures, request.OpenOptions);

        DocMdp? seedLock = null;
        DocMdp? permissions = request.Permissions;
        string? reason = request.Reason;
        // The /SV seed value (optional signature properties, ISO 32000-2 12.8.3.3): refuse a signing
        // the field does not accept, and apply the lock it asks for; a request's own certification level wins over /SV/MDP.
        PdfSignatureSeedValue? seedValue = SeedValueCos.Read(field.Dictionary);
        if (seedValue != null)
        {
            // A certification level in the request takes precedence, and the seed value's level is
            // used only when the request has none.
            permissions ??= seedValue.Certification;
            // Check can replace the reason, so the value passed back by ref is the one written to
            // /Reason and used for {Reason}.
            List<string> unmet = SeedValueCos.Check(seedValue, request, permissions, ref reason);
            if (seedValue.Required.HasFlag(PdfSeedValueRequirements.LockDocument))
            {
                if (seedValue.LockDocument == PdfSeedValueDocumentLock.Lock)
                {
                    seedLock = DocMdp.NoChanges;
                }
                else if (seedValue.LockDocument == PdfSeedValueDocumentLock.DoNotLock
                         && WorkflowCos.RequestedLock(field.Dictionary).Document == DocMdp.NoChanges)
                {
                    unmet.Add("the seed value forbids locking the document, but the field's /Lock asks for it");
                }
            }
            if (unmet.Count > 0)
            {
                throw new InvalidOperationException(
                    $"The field \"{request.Field}\" does not accept this signature: {string.Join("; ", unmet)}.");
            }
        }
        // Certification may come from the seed value as well, so a seed value asking for
        // certification refuses any field signed after another signature.
        if (permissions != null && (existingCertification != null || existingSignatures.Count > 0))
        {
            throw new InvalidOperationException("Only the first signature of a document can be a certification signature.");
        }

        ISigner signer = request.Signer;
        // The same instant feeds /M and the {Date} text, so the visible date matches the signature
        // dictionary.
        DateTimeOffset time = request.SigningTime ?? DateTimeOffset.UtcNow;
        string name = request.SignerName ?? signer.Certificate.GetNameInfo(X509NameType.SimpleName, false);
        // Replacements are ordinal and literal. {Date} is always rendered in UTC as yyyy-MM-dd
        // HH:mm UTC, whatever the offset of the signing time.
        string Fill(string template) => template
            .Replace("{SignerName}", name, StringComparison.Ordinal)
            .Replace("{Date}", time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{Reason}", reason ?? string.Empty, StringComparison.Ordinal)
            .Replace("{Location}", request.Location ?? string.Empty, StringComparison.Ordinal);

        PdfDictionary signature = new PdfDictionary
        {
            { PdfName.Type, SignatureNames.Sig },
            { PdfName.Filter, SignatureNames.AdobePpkLite },
            { SignatureNames.SubFilter, SignatureNames.CAdESDetached },
            { SignatureNames.ByteRange, SignatureCos.PlaceholderByteRange() },
            { SignatureNames.Contents, SignatureCos.PlaceholderContents(reserved) },
            { SignatureNames.M, PdfDates.ToPdfString(time) }
        };
        // AddText skips null and empty strings, so those keys are left out instead of being
        // written empty.
        AddText(signature, SignatureNames.Name, name);
        AddText(signature, SignatureNames.Reason, reason);
        AddText(signature, SignatureNames.Location, request.Location);
        AddText(signature, SignatureNames.ContactInfo, request.ContactInfo);

        PdfReference signatureReference = document.File.Objects.Add(signature);
        field.Dictionary[SignatureNames.V] = signatureReference;
        // SigFlags (12.7.4.5): bit 1 signatures exist, bit 2 append only.
        PdfFormFields.EnsureAcroForm(document)[SignatureNames.SigFlags] = PdfInteger.Of(3);

        var references = new PdfArray();
        if (permissions is { } level) // the first (certification) signature only, through the catalog's /Perms
        {
            references.Add(new PdfDictionary
            {
                { PdfName.Type, SignatureNames.SigRef },
                { SignatureNames.TransformMethod, SignatureNames.DocMdp },
                { SignatureNames.TransformParams, new PdfDictionary
                    {
                        { PdfName.Type, SignatureNames.TransformParams },
                        { SignatureNames.P, PdfInteger.Of((int)level) },
                        { SignatureNames.V, SignatureNames.Version12 }
                    } }
            });
            // The catalog's /Perms is replaced, not extended. This relies on the check above that
            // no certification or earlier signature exists.
            document.File.Catalog[SignatureNames.Perms] = new PdfDictionary { { SignatureNames.DocMdp, signatureReference } };
        }
        // The lock runs after the DocMDP reference is added, so a certification signature lists
        // its DocMDP entry before its FieldMDP entry.
        ApplyLock(document, field, references, seedLock);
        if (references.Count > 0)
        {
            signature[SignatureNames.Reference] = references;
        }

        // Only the first widget gets an appearance, and only when its rectangle has positive width
        // and height.
        if (field.Widgets.Count > 0 && field.Widgets[0].Rectangle is { Width: > 0, Height: > 0 } rect)
        {
            // The appearance: the caller's configured appearance (its text filled in), or the default one of the request's text.
            PdfReference appearance;
            if (request.Appearance != null)
            {
                var custom = new PdfSignatureAppearance();
                request.Appearance(custom);
                appearance = document.ResourceWriter.Write(custom.Render(
                    rect.Width, rect.Height, custom.TextValue != null ? Fill(custom.TextValue) : null));
            }
            else
            {
                appearance = document.File.Objects.Add(SignatureAppearance.Create(rect.Width, rect.Height, Fill(request.AppearanceText!)));
            }
            field.Widgets[0].Dictionary[SignatureNames.AP] = new PdfDictionary { { SignatureNames.N, appearance } };
        }

        return signatureReference.Id.Number;
    }

    private static void CheckOrder(PdfDocument document, PdfSignatureField field)
    {
        List<string> unsigned = WorkflowCos.After(field.Dictionary)
            .Where(name => document.Form.Find(name) is not PdfSignatureField { IsSigned: true }).ToList();
        if (unsigned.Count > 0)
        {
            throw new InvalidOperationException(
                $"The field \"{field.FullName}\" is signed after {string.Join(", ", unsigned.Select(m => "\"" + m + "\""))}, which {(unsigned.Count == 1 ? "is" : "are")} not signed yet.");
        }
    }

    private static void CheckLockedFields(PdfFile file, List<SignatureEntry> signatures, PdfOpenOptions? openOptions)
    {
        ReadOnlyMemory<byte> data = file.Data;
        // Every lock an existing signature applied to the document.
        List<(PdfFieldLock Lock, string FieldName)> locks = new();
        long signed = -1;
        foreach (SignatureEntry entry in signatures)
        {
            long[]? byteRange = SignatureCos.ReadByteRange(entry.Signature);
            // The check compares against the length minus the start instead of adding start and
            // length, so a huge range cannot overflow. A signature with no readable /ByteRange, or
            // one that reaches past the end of the file, is skipped and cannot contribute a lock.
            if (byteRange is null || byteRange[2] > data.Length || byteRange[3] > data.Length - byteRange[2])
            {
                continue;
            }
            // The end of the second range is where a signed revision stops. The largest such end
            // marks the last signed revision, and only changes after it are compared with the
            // locks.
            signed = Math.Max(signed, byteRange[2] + byteRange[3]);
            if (WorkflowCos.AppliedLock(entry.Signature).Fields is { } appliedLock)
            {
                locks.Add((appliedLock, entry.FieldName));
            }
        }
        // Nothing is checked when no signature applied a lock or no signature had a usable range.
        if (locks.Count == 0 || signed < 0)
        {
            return;
        }

        // The fields changed after the signed revisions that a lock covers, with the signature that locked them.
        Dictionary<string, string> changed = new(StringComparer.Ordinal);
        using (var analyzer = new ModificationAnalyzer(file, null, openOptions))
        {
            foreach (string field in analyzer.ChangedFields(data, signed))
            {
                foreach ((PdfFieldLock set, string name) in locks)
                {
                    if (set.Covers(field))
                    {
                        changed.TryAdd(field, name);
                        break;
                    }
                }
            }
        }
        if (changed.Count > 0)
        {
            throw new InvalidOperationException("The document has changes to fields an earlier signature locked: " +
                                               string.Join(", ", changed.Select(h => $"\"{h.Key}\" (locked by \"{h.Value}\")")) +
                                               ". Signing would break that signature's lock; sign the revision before the change instead.");
        }
    }

    private static void ApplyLock(PdfDocument document, PdfSignatureField field, PdfArray references, DocMdp? seedLock)
    {
        (PdfFieldLock? set, DocMdp? level) = WorkflowCos.RequestedLock(field.Dictionary);
        // A seed value lock applies even without a /Lock; the field's own level stays when it is at least as strict.
        if (seedLock is not null && (level is null || seedLock.Value < level))
        {
            level = seedLock;
        }
        if (set is null && level is null)
        {
            return;
        }

        // A lock that comes only from the seed value covers just this field's own name.
        PdfDictionary transform = WorkflowCos.WriteLock(set ?? PdfFieldLock.Include(new[] { field.FullName }), level, SignatureNames.TransformParams);
        transform[SignatureNames.V] = SignatureNames.Version12;
        var reference = new PdfDictionary
        {
            { PdfName.Type, SignatureNames.SigRef },
            { SignatureNames.TransformMethod, SignatureNames.FieldMdp },
            { SignatureNames.TransformParams, transform }
        };
        // The reference names its own revision's root, the convention of SigRef.
        if (document.File.Trailer[PdfName.Root] is PdfReference root)
        {
            reference[SignatureNames.Data] = root;
        }
        references.Add(reference);

        // Fields are only marked read-only for a /Lock the field itself declares. A seed-only lock
        // changes the signature and no other fields.
        if (set == null)
        {
            return;
        }

        // Mark the locked fields read-only.
        foreach (PdfFormField target in document.Form.Fields)
        {
            // Signature fields are never marked read-only, so later signatures can still fill
            // them.
            if (target.Kind != PdfFieldKind.Signature && !target.IsReadOnly && set.Covers(target.FullName))
            {
                target.IsReadOnly = true;
            }
        }
    }

    /// <summary>Adds an invisible signature field merged with its widget on the first page: a document time-stamp,
    /// of which the reader need not see an appearance.</summary>
    private static void AddInvisibleField(PdfFile file, string name, PdfReference signature)
    {
        (PdfDictionary page, PdfReference pageReference) = FirstPage(file)
            ?? throw new InvalidOperationException("The document has no page to attach the time-stamp field to.");

        PdfDictionary? acroForm = file.Catalog.GetDictionary(SignatureNames.AcroForm);
        if (acroForm == null)
        {
            acroForm = new PdfDictionary();
            file.Catalog[SignatureNames.AcroForm] = file.Objects.Add(acroForm);
        }
        PdfArray fields = acroForm.GetArray(SignatureNames.Fields);
        if (fields == null)
        {
            fields = new PdfArray();
            acroForm[SignatureNames.Fields] = fields;
        }
        // A name is refused if a signature already uses it or a top-level entry of /Fields has it
        // as /T.
        if (SignatureCos.Enumerate(file).Any(e => e.FieldName == name)
            || fields.Any(f => f.Resolve() is PdfDictionary d && SignatureCos.Text(d, SignatureNames.T) == name))
        {
            throw new ArgumentException("The form already has a field named \"" + name + "\".", nameof(name));
        }

        var widget = new PdfDictionary
        {
            { SignatureNames.FT, SignatureNames.Sig },
            { SignatureNames.T, new PdfString(name) },
            { SignatureNames.V, signature },
            // Invisible: /Rect [0 0 0 0]; flags Print and Locked.
            { PdfName.Type, PdfName.Of("Annot") },
            { PdfName.Subtype, SignatureNames.Widget },
            { PdfName.Of("Rect"), new PdfArray(new PdfObject[] { PdfInteger.Of(0), PdfInteger.Of(0), PdfInteger.Of(0), PdfInteger.Of(0) }) },
            { PdfName.F, PdfInteger.Of(132) },
            { SignatureNames.P, pageReference }
        };
        PdfReference widgetReference = file.Objects.Add(widget);
        fields.Add(widgetReference);
        // Adding a time-stamp sets both signature flags, even when the form had none.
        if (acroForm.GetInt(SignatureNames.SigFlags, 0) != 3)
        {
            acroForm[SignatureNames.SigFlags] = PdfInteger.Of(3);
        }

        // /Annots may be an indirect array, so it is resolved and extended in place. Otherwise a
        // new array is created.
        PdfArray? widgets = page.Get(SignatureNames.Annots)?.Resolve() as PdfArray;
        if (widgets != null)
        {
            widgets.Add(widgetReference);
        }
        else
        {
            page[SignatureNames.Annots] = new PdfArray(new[] { (PdfObject)widgetReference });
        }
    }

    /// <summary>The document's first page with its reference, reading the page tree directly.</summary>
    private static (PdfDictionary Page, PdfReference Reference)? FirstPage(PdfFile file)
    {
        PdfObject? node = file.Catalog[PdfName.Of("Pages")];
        // The walk follows only the first kid at each level and stops after 64 levels, so a cyclic
        // or malformed page tree yields null instead of looping.
        for (int depth = 0; depth < 64 && node is PdfReference reference; depth++)
        {
            if (reference.Resolve() is not PdfDictionary dictionary)
            {
                return null;
            }
            PdfArray? kids = dictionary.GetArray(SignatureNames.Kids);
            if (kids != null && kids.Count > 0)
            {
                node = kids[0];
            }
            else
            {
                // A leaf that is not typed /Page yields null instead of being taken as the first
                // page.
                return PdfName.Of("Page").Equals(dictionary.GetName(PdfName.Type)) ? (dictionary, reference) : null;
            }
        }
        return null;
    }

    /// <summary>A form field name with no signature field and no field of the document, using <paramref name="stem"/>.</summary>
    private static string FreeFieldName(PdfFile file, string stem)
    {
        var taken = new HashSet<string>(SignatureCos.Enumerate(file).Select(e => e.FieldName), StringComparer.Ordinal);
        foreach (PdfObject item in file.Catalog.GetDictionary(SignatureNames.AcroForm)?.GetArray(SignatureNames.Fields) ?? new PdfArray())
        {
            if (item.Resolve() is PdfDictionary d && SignatureCos.Text(d, SignatureNames.T) is { } t)
            {
                taken.Add(t);
            }
        }
        // This loop always ends, because the set of taken names is finite.
        for (int i = 1; ; i++)
        {
            string candidate = string.Create(CultureInfo.InvariantCulture, $"{stem}{i}");
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    private static void AddText(PdfDictionary dictionary, PdfName key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            dictionary[key] = new PdfString(value);
        }
    }

    /// <param name="file">The file to be changed.</param>
    /// <param name="addsField">Whether the change adds a field, which needs the Annotate permission.</param>
    /// <param name="throwIfDecryptedWithoutPassword">
    /// Whether a file decrypted without its owner password is held to its permissions; false for a
    /// change that touches no field or annotation, such as adding validation data.
    /// </param>
    internal static void RequireUnlocked(PdfFile file, bool addsField = false, bool throwIfDecryptedWithoutPassword = true)
    {
        // Unencrypted files pass every check here.
        if (!file.IsEncrypted)
        {
            return;
        }
        if (file.IsLocked)
        {
            throw new PdfEncryptionException("The file is encrypted: set PdfSignatureRequest.OpenOptions (or pass PdfOpenOptions) with its password or certificate.",
                PdfEncryptionError.Locked);
        }
        var security = file.Security;
        if (!throwIfDecryptedWithoutPassword)
        {
            return;
        }
        // Without owner access, signing an existing field needs either Annotate or FillForms.
        if (security != null && !security.HasOwnerAccess
            && (security.Permissions & (PdfPermissions.Annotate | PdfPermissions.FillForms)) == 0)
        {
            throw new PdfEncryptionException(
                "The file's permissions do not allow filling in or signing form fields: open it with the owner password.",
                PdfEncryptionError.OwnerAccessRequired);
        }
        // Adding a field is stricter than filling one: FillForms alone is not enough and Annotate
        // is required.
        if (addsField && security is { HasOwnerAccess: false } && (security.Permissions & PdfPermissions.Annotate) == 0)
        {
            throw new PdfEncryptionException(
                "The file's permissions allow filling in existing form fields only: adding a signature field or a document time-stamp needs the Annotate permission. " +
                "Sign an existing empty signature field, or open the file with the owner password.",
                PdfEncryptionError.OwnerAccessRequired);
        }
    }

    /// <summary>
    /// The reserve is the DER size of the certificates plus 2 KB for the rest of the CMS and 12 KB
    /// more when a timestamp is requested, rounded up to a whole KB. A 1500-byte certificate with a
    /// 2400-byte chain and no timestamp gives 5948, which becomes 6144; with a timestamp it gives
    /// 18236, which becomes 18432.
    /// </summary>
    private static int EstimateReserve(ISigner signer, bool timestamp) =>
        (signer.Certificate.RawData.Length + signer.Chain.Sum(c => c.RawData.Length) + (2 * 1024)
        + (timestamp ? 12 * 1024 : 0) + 1023) / 1024 * 1024;

    #endregion
}
