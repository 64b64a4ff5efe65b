using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Builds a <see cref="PdfSignatureSeedValue"/>: most calls write the attribute and set its required bit
/// in the Ff entry.
/// </summary>
public sealed class PdfSeedValueBuilder
{
  /// <summary>
  /// Each call swaps in a new record via with, so a value read earlier from Value does not change
  /// when later calls are made.
  /// </summary>
  private PdfSignatureSeedValue _value = new();

  /// <summary>The seed value as built so far.</summary>
  public PdfSignatureSeedValue Value => _value;

  /// <summary>Requires a timestamp on the signature and names where to get one.</summary>
  public PdfSeedValueBuilder RequireTimestamp(Uri url)
  {
    ArgumentNullException.ThrowIfNull(url);
    // Required is left untouched here; the timestamp demand is carried by TimestampRequired alone.
    _value = _value with { TimestampUrl = url, TimestampRequired = true };
    return this;
  }

  /// <summary>Requires the signer to add revocation information.</summary>
  public PdfSeedValueBuilder RequireRevocationInfo()
  {
    _value = _value with
    {
      AddRevocationInfo = true,
      Required = _value.Required | PdfSeedValueRequirements.AddRevocationInfo,
    };
    return this;
  }

  /// <summary>Restricts the signer to PAdES, by naming <c>ETSI.CAdES.detached</c> as the only sub-filter.</summary>
  public PdfSeedValueBuilder RequirePades()
  {
    _value = _value with
    {
      SubFilters = ["ETSI.CAdES.detached"],
      Required = _value.Required | PdfSeedValueRequirements.SubFilter,
    };
    return this;
  }

  /// <summary>The reasons the signer may give, one or more.</summary>
  public PdfSeedValueBuilder Reasons(params string[] reasons)
  {
    // Replaces any earlier reasons and keeps the other required bits by OR-ing this one in.
    _value = _value with
    {
      Reasons = NonEmpty(reasons, nameof(reasons)),
      Required = _value.Required | PdfSeedValueRequirements.Reasons,
    };
    return this;
  }

  /// <summary>
  /// The digest methods the signer may use; an algorithm a seed value has no name for is refused.
  /// </summary>
  public PdfSeedValueBuilder DigestMethods(params HashAlgorithmName[] algorithms)
  {
    HashAlgorithmName[] named = NonEmpty(algorithms, nameof(algorithms));
    foreach (HashAlgorithmName a in named)
    {
      // Every algorithm is checked before the value changes, so a refused call leaves the builder
      // as it was.
      if (SeedValueCos.DigestName(a) is null)
      {
        throw new ArgumentException(
          $"{a} is not a digest method a seed value can name.", nameof(algorithms));
      }
    }
    _value = _value with
    {
      DigestMethods = named,
      Required = _value.Required | PdfSeedValueRequirements.DigestMethod,
    };
    return this;
  }

  /// <summary>
  /// Makes the seed value one for a certifying signature with the given document permissions.
  /// Supersedes <see cref="RequireApproval"/>.
  /// </summary>
  public PdfSeedValueBuilder RequireCertification(DocMdp permissions)
  {
    // Certification and RequireApproval exclude each other, so whichever call comes last wins.
    // Neither call changes Required.
    _value = _value with { Certification = permissions, RequireApproval = false };
    return this;
  }

  /// <summary>
  /// Makes the seed value one for approval signatures specifically. Supersedes
  /// <see cref="RequireCertification"/>.
  /// </summary>
  public PdfSeedValueBuilder RequireApproval()
  {
    _value = _value with { Certification = null, RequireApproval = true };
    return this;
  }

  /// <summary>
  /// Certificates the signer's certificate may have been issued by, making the issuer bit of the
  /// certificate's Ff entry mandatory.
  /// </summary>
  public PdfSeedValueBuilder AllowedIssuers(params X509Certificate2[] issuers)
  {
    X509Certificate2[] named = NonEmpty(issuers, nameof(issuers));
    // Starts from the existing certificate constraints, so issuers set here sit alongside any
    // earlier subjects, key usage, policies or names. A second call replaces the issuer list
    // instead of adding to it.
    PdfCertificateSeedValue certificate = _value.Certificate ?? new PdfCertificateSeedValue();
    _value = _value with
    {
      Certificate = certificate with
      {
        Issuers = named.Select(c => (ReadOnlyMemory<byte>)c.RawData).ToList(),
        Required = certificate.Required | PdfCertificateSeedValueRequirements.Issuer,
      },
    };
    return this;
  }

  /// <summary>Certificates the signer may be, making the subject bit of the Ff entry mandatory.</summary>
  public PdfSeedValueBuilder AllowedSigners(params X509Certificate2[] signers)
  {
    X509Certificate2[] named = NonEmpty(signers, nameof(signers));
    PdfCertificateSeedValue certificate = _value.Certificate ?? new PdfCertificateSeedValue();
    _value = _value with
    {
      Certificate = certificate with
      {
        Subjects = named.Select(c => (ReadOnlyMemory<byte>)c.RawData).ToList(),
        Required = certificate.Required | PdfCertificateSeedValueRequirements.Subject,
      },
    };
    return this;
  }

  /// <summary>
  /// The key usages the signer's key must have, one character per usage in the attribute's ordering:
  /// the named ones are required and the rest ignored.
  /// </summary>
  public PdfSeedValueBuilder RequireKeyUsage(X509KeyUsageFlags usages)
  {
    // The string always has one character per entry of the order, so a single named usage among
    // nine entries gives one 1 and eight X. The None check is needed because HasFlag(None) is
    // always true, which would otherwise mark a None entry as required.
    string bits = new(SeedValueCos.KeyUsageOrder.Select(flag =>
      usages.HasFlag(flag) && flag != X509KeyUsageFlags.None ? '1' : 'X').ToArray());
    PdfCertificateSeedValue certificate = _value.Certificate ?? new PdfCertificateSeedValue();
    _value = _value with
    {
      Certificate = certificate with
      {
        KeyUsage = bits,
        Required = certificate.Required | PdfCertificateSeedValueRequirements.KeyUsage,
      },
    };
    return this;
  }

  /// <summary>What the signature's signing should lock, making the LockDocument attribute mandatory.</summary>
  public PdfSeedValueBuilder LockDocument(PdfSeedValueDocumentLock documentLock)
  {
    _value = _value with
    {
      LockDocument = documentLock,
      Required = _value.Required | PdfSeedValueRequirements.LockDocument,
    };
    return this;
  }

  /// <summary>Certificate policy OIDs the signer's certificate must carry.</summary>
  public PdfSeedValueBuilder CertificatePolicies(params string[] oids)
  {
    string[] named = NonEmpty(oids, nameof(oids));
    PdfCertificateSeedValue certificate = _value.Certificate ?? new PdfCertificateSeedValue();
    _value = _value with
    {
      Certificate = certificate with
      {
        Policies = named,
        Required = certificate.Required | PdfCertificateSeedValueRequirements.Oid,
      },
    };
    return this;
  }

  /// <summary>Subject distinguished names the certificate must match, each a set of attributes.</summary>
  public PdfSeedValueBuilder SubjectNames(params IReadOnlyDictionary<string, string>[] names)
  {
    IReadOnlyDictionary<string, string>[] named = NonEmpty(names, nameof(names));
    // Null entries were already refused by NonEmpty, so Count is safe to read here.
    if (named.Any(n => n.Count == 0))
    {
      throw new ArgumentException("A subject name needs at least one attribute.", nameof(names));
    }
    PdfCertificateSeedValue certificate = _value.Certificate ?? new PdfCertificateSeedValue();
    _value = _value with
    {
      Certificate = certificate with
      {
        SubjectNames = named,
        Required = certificate.Required | PdfCertificateSeedValueRequirements.SubjectDN,
      },
    };
    return this;
  }

  private static T[] NonEmpty<T>(T[] values, string parameter)
  {
    ArgumentNullException.ThrowIfNull(values, parameter);
    if (values.Length == 0)
    {
      throw new ArgumentException("Give at least one value.", parameter);
    }
    // The empty check applies to strings only; other element types are checked just for null.
    if (values.Any(v => v is null || v is string { Length: 0 }))
    {
      throw new ArgumentException("Values must not be null or empty.", parameter);
    }
    // Copies the array, so a caller who passes an array to a params parameter and later changes it
    // does not alter the built value.
    return values.ToArray();
  }
}
