namespace Garrarix.Pdf.Licensing;

/// <summary>
/// One root the chain builder may anchor a licence at, with its public key.
/// </summary>
internal sealed record TrustedRoot(string Name, byte[] PublicKey);

/// <summary>
/// The roots this build trusts, as ordinary values.
/// </summary>
internal static class TrustedRoots
{
	internal static readonly TrustedRoot TestRoot;
	/// <summary>
	/// Keeps the first root for each distinct key, by bytes and not by name; trust-file roots come
	/// first, so they win over a test root with the same key.
	/// </summary>
	internal static TrustedRoot[] Combine(IReadOnlyList<TrustedRoot> fromTrustFile, TrustedRoot? testRoot)
	{
		var byKey = new List<TrustedRoot>(fromTrustFile.Count + 1);

		IReadOnlyList<TrustedRoot> all = testRoot is null
			? fromTrustFile
			: [.. fromTrustFile, testRoot];

		foreach (var root in all)
		{
			if (!byKey.Exists(r => r.PublicKey.AsSpan().SequenceEqual(root.PublicKey)))
			{
				byKey.Add(root);
			}
		}

		return [.. byKey];
	}
	/// <summary>
	/// Must stay declared above BuiltIn, because static initializers run in text order.
	/// </summary>
	internal static IReadOnlyList<TrustedRoot> FromTrustFile { get; } =
		LicenceTrustData.Roots;

	/// <summary>The roots in the trust file, plus the test root when one is set.</summary>
	public static IReadOnlyList<TrustedRoot> BuiltIn { get; } = Combine(FromTrustFile, TestRoot);
}
