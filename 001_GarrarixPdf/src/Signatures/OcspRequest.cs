/*
 * Builds a DER OCSP request for one certificate, identified by SHA-1 hashes of its issuer's name
 * and public key plus its serial number.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>Builds an OCSP request for a single certificate.</summary>
internal static class OcspRequest
{
	public static byte[] Create(X509Certificate2 certificate, X509Certificate2 issuer)
	{
		var writer = new AsnWriter(AsnEncodingRules.DER);
		// The request carries a single certificate ID and no version, requestor name, signature or
		// extensions, so every optional field takes its default.
		using (writer.PushSequence()) // OCSPRequest
		using (writer.PushSequence()) // TBSRequest
		using (writer.PushSequence()) // RequestList
		using (writer.PushSequence()) // Request
		using (writer.PushSequence()) // reqCert
		{
			// CertID, with SHA1 hashes
			CmsWriter.WriteAlgorithm(writer, "1.3.14.3.2.26", true);
			writer.WriteOctetString(SHA1.HashData(issuer.SubjectName.RawData));
			writer.WriteOctetString(SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData));
			writer.WriteInteger(certificate.SerialNumberBytes.Span);
		}

		return writer.Encode();
	}
}
