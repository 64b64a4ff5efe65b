using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The constraints on the signer's certificate, in the shape of the certificate seed value dictionary:
/// subject and issuer certificates as DER encodings, a key usage string, policy OID strings and subject
/// distinguished names.
/// </summary>
public sealed record PdfCertificateSeedValue
{
  /// <summary>The Ff entry: which of the attributes below are mandatory rather than advisory.</summary>
  public PdfCertificateSeedValueRequirements Required { get; init; }

  /// <summary>Certificates the signer may hold; each is the full certificate's encoding.</summary>
  public IReadOnlyList<ReadOnlyMemory<byte>> Subjects { get; init; } = [];

  /// <summary>Certificates that may have issued the signer's; each is the full certificate's encoding.</summary>
  public IReadOnlyList<ReadOnlyMemory<byte>> Issuers { get; init; } = [];

  /// <summary>
  /// The KeyUsage entry: one character per key usage, <c>1</c> for usage the signer's key must have and
  /// <c>X</c> for usage that is ignored; null when unset.
  /// </summary>
  public string? KeyUsage { get; init; }

  /// <summary>OID strings of certificate policies the signer's certificate must carry.</summary>
  public IReadOnlyList<string> Policies { get; init; } = [];

  /// <summary>Subject distinguished names as attribute maps.</summary>
  public IReadOnlyList<IReadOnlyDictionary<string, string>> SubjectNames { get; init; } = [];

  /// <summary>Where a signer without a suitable certificate may obtain one; null when unset.</summary>
  public Uri? Url { get; init; }

  /// <summary>The UrlType entry; null when unset.</summary>
  public string? UrlType { get; init; }
}
