namespace Garrarix.Pdf.Licensing;

/// <summary>
/// A signer whose reach is narrowed rather than withdrawn outright.
/// </summary>
internal sealed record RevokedSigner(
	string KeyFingerprint,
	DateOnly Since,
	IReadOnlySet<string> KeepLicenses);
