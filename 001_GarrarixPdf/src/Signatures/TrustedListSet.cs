using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The list of lists together with all lists it points to — the trust store of a
/// verification across countries. Its <see cref="Anchors"/> come from the pointed-to
/// lists only, not from the list of lists itself.
/// </summary>
[UnsupportedOSPlatform("browser")]
public sealed record TrustedListSet(TrustedList Lotl, IReadOnlyList<TrustedList> Lists,
	IReadOnlyList<string> Problems)
{
	/// <summary>
	/// The trust anchors of all countries.
	/// </summary>
	public IReadOnlyList<SignatureTrustAnchor> Anchors
	{
		get
		{
			List<SignatureTrustAnchor> anchors = [];
			foreach (TrustedList list in Lists)
				anchors.AddRange(list.Anchors);
			// A new list is built on each call, in the order of Lists, and duplicate anchors
			// across countries are kept.
			return anchors.AsReadOnly();
		}
	}

	/// <summary>
	/// The earliest time by which one of the loaded lists or the list of lists is due for
	/// an update, <see langword="null"/> when none declares one.
	/// </summary>
	public DateTimeOffset? NextUpdate
		=> Lists.Select(l => l.NextUpdate).Append(Lotl.NextUpdate).Where(n => n is not null)
			.Min();
}
