/*
 * Decodes a DER OCSP response into its signed bytes, its responder identity, its per-certificate
 * statuses and its embedded certificates, so the result can be used as revocation evidence.
 * TryDecode unwraps the outer response and passes the basic response to DecodeBasic, which fills
 * the immutable properties once. Find then picks the SingleResponse whose hashed CertID matches a
 * certificate and its issuer. VerifySignature checks that the response was signed by the issuer or
 * by a certificate the issuer delegated. Malformed ASN.1 that surfaces as AsnContentException
 * while decoding ends in null.
 */
using System.Formats.Asn1;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>Decodes an OCSP response to the point of being usable as validation material.</summary>
internal sealed class OcspInfo
{
	private OcspInfo(byte[] encoded, byte[] tbs, DateTimeOffset producedAt, List<SingleResponse> responses,
	string signatureOid, byte[] signature, List<byte[]> certificates, byte[]? responderName, byte[]? responderKeyHash)
	{
		Encoded = encoded;
		Tbs = tbs;
		ProducedAt = producedAt;
		Responses = responses;
		SignatureOid = signatureOid;
		Signature = signature;
		Certificates = certificates;
		ResponderName = responderName;
		ResponderKeyHash = responderKeyHash;
	}

	public byte[] Encoded { get; }
	public byte[] Tbs { get; }
	public DateTimeOffset ProducedAt { get; }
	public IReadOnlyList<SingleResponse> Responses { get; }
	public string SignatureOid { get; }
	public byte[] Signature { get; }
	public IReadOnlyList<byte[]> Certificates { get; }
	public byte[]? ResponderName { get; }
	public byte[]? ResponderKeyHash { get; }

	/// <summary>Decodes a basic OCSP response, and the wrapper around it.</summary>
	public static OcspInfo? TryDecode(byte[] data)
	{
		try
		{
			// The outer OCSPResponse is a sequence of a status enumeration followed by a
			// [0]-tagged responseBytes, which holds a type OID and the basic response as an octet
			// string.
			var response = new AsnReader(data, AsnEncodingRules.DER).ReadSequence();
			// Any status other than Successful gives null, and so does a success that has no
			// responseBytes.
			if (response.ReadEnumeratedValue<OcspResponseStatus>() != OcspResponseStatus.Successful || !response.HasData)
				return null;

			var bytes = response.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
			// id-pkix-ocsp-basic
			if (bytes.ReadObjectIdentifier() != "1.3.6.1.5.5.7.48.1.1")
				return null;

			// The whole outer encoding is kept as Encoded, while only the content of the octet
			// string is parsed further.
			return DecodeBasic(data, bytes.ReadOctetString());
		}
		catch (AsnContentException)
		{
			// A malformed structure anywhere in the unwrapping or in DecodeBasic arrives here as
			// AsnContentException, so callers only see null.
			return null;
		}
	}

	private static OcspInfo? DecodeBasic(byte[] encoded, byte[] basicData)
	{
		AsnReader basic = new AsnReader(basicData, AsnEncodingRules.DER).ReadSequence();
		// The signature covers the DER of tbsResponseData including its own tag and length, so the
		// full encoded element is copied before the reader steps inside it.
		byte[] tbs = basic.PeekEncodedValue().ToArray();

		AsnReader data = basic.ReadSequence();
		// The optional version is explicitly tagged [0], and skipping it leaves the reader at the
		// responder identifier.
		if (data.PeekTag().HasSameClassAndValue(new(TagClass.ContextSpecific, 0)))
			data.ReadEncodedValue(); // version

		// responderID is a Name, or a key hash when the responder has none.
		byte[]? responderName = null, responderKeyHash = null;
		// The responder identifier is read as a constructed element under whatever context tag it
		// carries. Its content decides the kind: a nested sequence is kept as the raw encoded
		// Name, and anything else is read as the key hash octet string.
		AsnReader responder = data.ReadSequence(data.PeekTag());
		if (responder.HasData)
		{
			var tag = responder.PeekTag();
			if (tag.HasSameClassAndValue(Asn1Tag.Sequence))
				responderName = responder.ReadEncodedValue().ToArray();
			else
				responderKeyHash = responder.ReadOctetString();
		}

		DateTimeOffset producedAt = data.ReadGeneralizedTime();

		List<SingleResponse> responses = [];
		// Each entry becomes one SingleResponse in encoded order, which is the order Find
		// searches.
		AsnReader results = data.ReadSequence();
		while (results.HasData)
			responses.Add(SingleResponse.Read(results.ReadSequence()));

		// Only the algorithm OID is kept; any parameters in the algorithm identifier are not read.
		string signatureOid = basic.ReadSequence().ReadObjectIdentifier();
		// The unused-bit count is discarded, and the bit string content is the raw signature
		// value.
		byte[] sig = basic.ReadBitString(out _);

		List<byte[]> certificates = [];
		// Certificates are optional and sit in an explicit [0] wrapper; each one is kept as raw
		// DER for later loading.
		if (basic.HasData)
		{
			AsnReader certs = basic.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
			while (certs.HasData)
				certificates.Add(certs.ReadEncodedValue().ToArray());
		}

		return new(encoded, tbs, producedAt, responses, signatureOid, sig, certificates, responderName, responderKeyHash);
	}

	/// <summary>Finds the single response that speaks for the certificate.</summary>
	public SingleResponse? Find(X509Certificate2 certificate, X509Certificate2 issuer)
		=> Find(certificate.SerialNumberBytes.Span, issuer.SubjectName.RawData, issuer.PublicKey.EncodedKeyValue.RawData);

	public SingleResponse? Find(ReadOnlySpan<byte> serial, byte[] issuerName, byte[] issuerKey)
	{
		// The first matching entry wins, so a later duplicate for the same certificate is never
		// returned.
		foreach (var response in Responses)
			if (response.Matches(serial, issuerName, issuerKey))
				return response;

		return null;
	}

	/// <summary>
	/// Checks the response was signed by someone entitled to speak for the issuer -- the CA itself, or a responder
	/// it authorised.
	/// </summary>
	[UnsupportedOSPlatform("browser")]
	public bool VerifySignature(X509Certificate2 issuer, IEnumerable<X509Certificate2> extra)
	{
		// If CmsAlgorithms yields no hash for the signature algorithm, verification fails
		// outright.
		if (CmsAlgorithms.HashOfSignature(SignatureOid) is not { } hash)
			return false;

		byte[] digest = CmsAlgorithms.Hash(hash, Tbs);
		// Candidates are tried in this order: the issuer, then certificates embedded in the
		// response, then those the caller supplied. The first candidate that matches the responder
		// identity, is authorised and verifies the signature returns true.
		var candidates = new List<X509Certificate2> { issuer };
		candidates.AddRange(CertificateChecks.Load(Certificates));
		candidates.AddRange(extra);

		foreach (var candidate in candidates)
		{
			if (!NamesResponder(candidate.SubjectName.RawData, candidate.PublicKey.EncodedKeyValue.RawData))
				continue;

			if (!IsAuthorized(candidate, issuer))
				continue;

			if (CmsSignerInfo.VerifyHash(candidate, digest, hash, Signature, null))
				return true;
		}

		return false;
	}

	/// <summary>
	/// When the responder is named, the candidate's subject must equal that name byte for byte.
	/// Otherwise the SHA-1 of the candidate's public key bytes must equal the key hash, and when
	/// neither is present no candidate matches.
	/// </summary>
	public bool NamesResponder(byte[] subjectName, byte[] publicKey)
		=> ResponderName is not null
			? ((ReadOnlySpan<byte>)subjectName).SequenceEqual(ResponderName)
			: ResponderKeyHash is not null && ((ReadOnlySpan<byte>)System.Security.Cryptography.SHA1.HashData(publicKey)).SequenceEqual(ResponderKeyHash);

	/// <summary>
	/// A delegated responder must be issued by the issuer and carry the OCSP signing extended key
	/// usage. It must also be valid at the time the response was produced, not at the time of the
	/// check.
	/// </summary>
	[UnsupportedOSPlatform("browser")]
	private bool IsAuthorized(X509Certificate2 candidate, X509Certificate2 issuer)
		// The issuer signed it directly, or it was authorised to do so.
		=> ((ReadOnlySpan<byte>)candidate.RawData).SequenceEqual(issuer.RawData) ||
			(CertificateChecks.IsIssuedBy(candidate, issuer) &&
			CertificateChecks.HasExtendedKeyUsage(candidate, "1.3.6.1.5.5.7.3.9", false) &&
			CertificateChecks.IsValidAt(candidate, ProducedAt));

	/// <param name="RevokedAt">Set only when the certificate is revoked.</param>
	/// <param name="NextUpdate">When the responder says this information lapses, after which it is not to be trusted.</param>
	internal sealed record SingleResponse(
	string HashOid,
	byte[] IssuerNameHash,
	byte[] IssuerKeyHash,
	byte[] Serial,
	OcspCertStatus Status,
	DateTimeOffset? RevokedAt,
	DateTimeOffset ThisUpdate,
	DateTimeOffset? NextUpdate)
	{
		/// <summary>
		/// The reader is positioned inside one SingleResponse: CertID first, then a status choice,
		/// then thisUpdate and an optional explicit [0] nextUpdate. Anything after that is left
		/// unread.
		/// </summary>
		public static SingleResponse Read(AsnReader reader)
		{
			AsnReader data = reader.ReadSequence();
			string hashOid = data.ReadSequence().ReadObjectIdentifier();
			byte[] issuerNameHash = data.ReadOctetString();
			byte[] issuerKeyHash = data.ReadOctetString();
			byte[] serial = data.ReadIntegerBytes().ToArray();

			OcspCertStatus status;
			DateTimeOffset? revokedAt = null;
			var tag = reader.PeekTag();
			// Status [0] means good and carries nothing useful, so it is skipped. Status [1] means
			// revoked and holds the revocation time, and any reason that follows it is ignored.
			// Any other tag is skipped and treated as unknown.
			if (tag.HasSameClassAndValue(new(TagClass.ContextSpecific, 0)))
			{
				reader.ReadEncodedValue();
				status = OcspCertStatus.Good;
			}
			else if (tag.HasSameClassAndValue(new(TagClass.ContextSpecific, 1)))
			{
				AsnReader revoked = reader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1));
				revokedAt = revoked.ReadGeneralizedTime();
				status = OcspCertStatus.Revoked;
			}
			else
			{
				reader.ReadEncodedValue();
				status = OcspCertStatus.Unknown;
			}

			var thisUpdate = reader.ReadGeneralizedTime();
			DateTimeOffset? nextUpdate = null;
			// The tag is checked before reading because nextUpdate is optional, and a tagged
			// element that is not [0] may follow thisUpdate.
			if (reader.HasData && reader.PeekTag().HasSameClassAndValue(new(TagClass.ContextSpecific, 0)))
				nextUpdate = reader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadGeneralizedTime();

			return new(hashOid, issuerNameHash, issuerKeyHash, serial, status, revokedAt, thisUpdate, nextUpdate);
		}

		public bool Matches(ReadOnlySpan<byte> serial, byte[] issuerName, byte[] issuerKey)
		{
			// Serials are compared through SameSerial first, and an unrecognised hash OID means
			// the entry cannot match at all.
			if (!CmsSignerInfo.SameSerial(Serial, serial) || CmsAlgorithms.HashOf(HashOid) is not { } hash)
				return false;

			// The issuer name and key are hashed with the algorithm the responder chose, so a
			// response that uses a different hash from the request can still match.
			return ((ReadOnlySpan<byte>)CmsAlgorithms.Hash(hash, issuerName)).SequenceEqual(IssuerNameHash) &&
				((ReadOnlySpan<byte>)CmsAlgorithms.Hash(hash, issuerKey)).SequenceEqual(IssuerKeyHash);
		}
	}

	/// <summary>
	/// Only Successful lets decoding continue; every other value is treated as a failure.
	/// </summary>
	private enum OcspResponseStatus
	{
		Successful = 0, MalformedRequest = 1, InternalError = 2, TryLater = 3, SigRequired = 5, Unauthorized = 6,
	}
}
