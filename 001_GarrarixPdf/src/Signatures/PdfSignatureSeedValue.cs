using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The settings an author hands to a signer, as a typed record of the seed value dictionary's attributes.
/// Fields default to the "nothing required" value, with <see cref="Required"/> empty. Build one with
/// <see cref="PdfSeedValueBuilder"/>, which keeps <see cref="Required"/> in step with the things it sets.
/// </summary>
public sealed record PdfSignatureSeedValue
{
  /// <summary>The Ff entry: which attributes are mandatory rather than advisory.</summary>
  public PdfSeedValueRequirements Required { get; init; }

  /// <summary>Which signature handler the signer must use, for instance <c>Adobe.PPKLite</c>; null when unset.</summary>
  public string? Filter { get; init; }

  /// <summary>
  /// The signature forms the signer's handler may produce, such as <c>adbe.pkcs7.detached</c> or
  /// <c>ETSI.CAdES.detached</c>; empty leaves the form to the handler.
  /// </summary>
  public IReadOnlyList<string> SubFilters { get; init; } = [];

  /// <summary>The digest methods the signer may use; empty allows any.</summary>
  public IReadOnlyList<HashAlgorithmName> DigestMethods { get; init; } = [];

  /// <summary>Reasons the signer may choose between.</summary>
  public IReadOnlyList<string> Reasons { get; init; } = [];

  /// <summary>Where the signer's signatures should get a timestamp token from; null when unset.</summary>
  public Uri? TimestampUrl { get; init; }

  /// <summary>Whether the signature must carry a timestamp.</summary>
  public bool TimestampRequired { get; init; }

  /// <summary>Whether the signer should add revocation information; null is unset.</summary>
  public bool? AddRevocationInfo { get; init; }

  /// <summary>The permissions a certifying signature carries; null is unset.</summary>
  public DocMdp? Certification { get; init; }

  /// <summary>Whether this seed value is for approval signatures specifically; false is unset.</summary>
  public bool RequireApproval { get; init; }

  /// <summary>Who may sign, with which certificate.</summary>
  public PdfCertificateSeedValue? Certificate { get; init; }

  /// <summary>The dictionary's <c>V</c>; null when unset.</summary>
  public int? Version { get; init; }

  /// <summary>The legal attestations the signer may give.</summary>
  public IReadOnlyList<string> LegalAttestations { get; init; } = [];

  /// <summary>What signing locks in the document; null when unset.</summary>
  public PdfSeedValueDocumentLock? LockDocument { get; init; }

  /// <summary>The appearance filter entry; null when unset.</summary>
  public string? AppearanceFilter { get; init; }
}
