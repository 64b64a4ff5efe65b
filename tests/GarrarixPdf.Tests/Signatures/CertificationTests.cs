/*
 * Certifies a one-field document with form-filling permission and then checks three incremental
 * updates against the validator. The signature is made in two steps: PrepareSignature produces the
 * hash, the signer signs it, and CompleteAsync embeds the result. Update always starts from the
 * certified bytes and saves incrementally, and Certification validates the result. Each update
 * leaves the signature intact, so what separates the cases is the modification report.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Signatures;
using Garrarix.Pdf.Writing;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>
/// A certified (DocMDP) document checked by the validator after incremental updates: certification is
/// licensed, so it is made through the steps <see cref="PdfSigner.SignAsync(ReadOnlyMemory{byte}, PdfSignatureRequest, CancellationToken)"/>
/// hands on to behind its check.
/// </summary>
public sealed class CertificationTests
{
    [Fact]
    public async Task FillAndSignCertification_AllowsFillingAField_AndReportsAnAnnotationOrAPageAsViolating()
    {
        using PdfDocument created = PdfDocument.Create();
        // The field named "name" is what the first update fills.
        PdfPage page = created.Pages.Add();
        PdfForm.Of(created).AddTextField("name", page, new PdfRectangle(50, 700, 300, 720));
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = new CertificateRequest("CN=Certifier", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var signer = new CertificateSigner(certificate);
        var request = new PdfSignatureRequest { Signer = signer, Permissions = DocMdp.FillAndSign };
        PdfSigner.PendingSignature pending = PdfSigner.PrepareSignature(created.ToArray(), request);
        // The signer signs the prepared hash, and CompleteAsync writes that signature into the
        // pending file to give the certified bytes.
        byte[] certified = await PdfSigner.CompleteAsync(pending, request, await signer.SignHashAsync(pending.Hash, CancellationToken.None), CancellationToken.None);

        byte[] Update(Action<PdfDocument> change)
        {
            using PdfDocument document = PdfDocument.Open(certified);
            change(document);
            // Incremental saving appends the change and keeps the signed bytes untouched, which is
            // why integrity stays Valid in every case.
            return document.ToArray(new PdfDocumentSaveOptions { File = new PdfSaveOptions { Incremental = true } });
        }
        PdfSignatureInfo Certification(byte[] pdf)
        {
            // The chain check is off because the certifier is self-signed. Every case must still
            // show one certification signature at DocMDP level 2 with valid integrity.
            PdfSignatureInfo info = Assert.Single(PdfSignatureValidator.Validate(pdf, new PdfSignatureValidationOptions { CheckChain = false }).Signatures);
            Assert.Equal(PdfSignatureKind.Certification, info.Kind);
            Assert.Equal(2, info.DocMdpLevel);
            Assert.Equal(PdfSignatureIntegrity.Valid, info.Integrity);
            return info;
        }

        // Filling in a field is what level 2 permits.
        PdfModificationReport filled = Certification(Update(d => PdfForm.Of(d).Find("name")!.SetValue("Ada Lovelace"))).ModificationsAfter;
        Assert.Equal(PdfModificationClass.FormFillingAndSigning, filled.Classification);
        Assert.True(filled.IsPermitted);

        // An annotation, and a new page, are not.
        PdfSignatureInfo annotated = Certification(Update(d => d.Pages[0].Annotations.Add(new PdfDictionary
        {
            { PdfName.Subtype, PdfName.Of("Text") },
            { PdfName.Of("Rect"), new PdfArray { PdfInteger.Of(10), PdfInteger.Of(10), PdfInteger.Of(30), PdfInteger.Of(30) } },
            { PdfName.Of("Contents"), new PdfString("a note") },
        })));
        Assert.Equal(PdfModificationClass.Annotations, annotated.ModificationsAfter.Classification);
        Assert.False(annotated.ModificationsAfter.IsPermitted);
        // Integrity is valid, yet the signature as a whole is not, because the change after it is
        // not permitted.
        Assert.False(annotated.IsValid);

        PdfModificationReport paged = Certification(Update(d => d.Pages.Add())).ModificationsAfter;
        // Adding a page fits no permitted class and is reported as Other.
        Assert.Equal(PdfModificationClass.Other, paged.Classification);
        Assert.False(paged.IsPermitted);
    }
}
