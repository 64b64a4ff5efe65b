namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Trust and revocation data -- what a licence is checked against.
/// </summary>
internal static class LicenceTrustData
{
	/// <summary>
	/// Hex SHA-256 digest of the trust data.
	/// </summary>
	internal const string Sha256 =
		"797ae4f1020c49e0c15ee63a7dc5bf34e46a03c3e7e1206269bf589e8be734ae";

	/// <summary>
	/// Convert.FromHexString throws on a malformed string, which fails this type's initialization.
	/// </summary>
	internal static readonly TrustedRoot[] Roots =
	[
		new TrustedRoot("Garrarix Licence Root", Convert.FromHexString(
			"803BBC3ABCAC4AAA3E4A82091498F61968B701707A692445200F8509F75E03F7"))
	];
	/// <summary>
	/// Both lists are empty, so no licence or signer is revoked.
	/// </summary>
	internal static readonly string[] RevokedLicenses =
		Array.Empty<string>();

	internal static readonly RevokedSigner[] RevokedSigners =
		Array.Empty<RevokedSigner>();
}
