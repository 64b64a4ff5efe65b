namespace Garrarix.Pdf.Licensing;

/// <summary>
/// The set of revocations the running build honours.
/// </summary>
internal sealed class RevocationTable(
	IEnumerable<string> revokedLicenses,
	IEnumerable<RevokedSigner> revokedSigners)
{
	public static RevocationTable Empty { get; } =
		new(Array.Empty<string>(), Array.Empty<RevokedSigner>());

	/// <summary>The table built in from <see cref="LicenceTrustData"/>.</summary>
	public static RevocationTable BuiltIn { get; } = new(
		LicenceTrustData.RevokedLicenses,
		LicenceTrustData.RevokedSigners);
	/// <summary>
	/// Ordinal matching, so licence ids that differ only by case stay distinct; duplicates
	/// collapse.
	/// </summary>
	public IReadOnlySet<string> RevokedLicenses { get; } =
		revokedLicenses.ToHashSet(StringComparer.Ordinal);

	/// <summary>
	/// ToDictionary throws on two signers with one fingerprint, so such a table cannot be built.
	/// </summary>
	public IReadOnlyDictionary<string, RevokedSigner> RevokedSigners { get; } =
		revokedSigners.ToDictionary(
			static s => s.KeyFingerprint, StringComparer.Ordinal);
}
