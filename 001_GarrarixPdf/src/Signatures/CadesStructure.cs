using System.Formats.Asn1;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Signatures;

/// <summary>The parts of a CMS SignedData, kept as their encodings.</summary>
internal sealed record SignedDataParts(
    ReadOnlyMemory<byte> Version,
    ReadOnlyMemory<byte> DigestAlgorithms,
    ReadOnlyMemory<byte> EncapsulatedContentInfo,
    ReadOnlyMemory<byte> ContentType,
    byte[] Content,
    IReadOnlyList<ReadOnlyMemory<byte>> Certificates,
    IReadOnlyList<ReadOnlyMemory<byte>> Revocation,
    IReadOnlyList<ReadOnlyMemory<byte>> Signers);

/// <summary>A signer's SignerInfo, kept as its encoded parts.</summary>
internal sealed record SignerInfoParts(
    ReadOnlyMemory<byte> Version,
    ReadOnlyMemory<byte> Sid,
    ReadOnlyMemory<byte> DigestAlgorithm,
    ReadOnlyMemory<byte> SignedAttributes,
    ReadOnlyMemory<byte> SignatureAlgorithm,
    ReadOnlyMemory<byte> Signature,
    IReadOnlyList<(string Type, ReadOnlyMemory<byte> Encoding, List<ReadOnlyMemory<byte>> Values)>
        UnsignedAttributes);
