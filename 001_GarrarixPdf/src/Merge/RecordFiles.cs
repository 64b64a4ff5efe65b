using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// The letter's own record of file attachments, read once.
/// </summary>
/// <remarks>
/// Each embedded file is remembered by reference with the key it was filed under and its
/// identity, so the same attachment keeps the same identity when it is filed again under that key.
/// </remarks>
internal sealed class RecordFiles
{
	/// <summary>
	/// Keyed by object reference, so two distinct objects with equal content keep separate
	/// identities.
	/// </summary>
	private readonly Dictionary<PdfObject, (string Key, string Identity)> _identities =
		new(ReferenceEqualityComparer.Instance);

	internal RecordFiles(List<PdfAttachmentCollection.TreeEntry> entries)
	{
		Entries = entries;
		// TryAdd keeps the first key for an object listed twice; under any later key, Identity
		// derives the identity afresh.
		foreach (var (key, value) in entries)
			_identities.TryAdd(value, (key, AttachmentIdentity.Of(key, value)));
	}

	/// <summary>
	/// The entries of the letter's own record.
	/// </summary>
	internal List<PdfAttachmentCollection.TreeEntry> Entries { get; }

	/// <summary>
	/// The identity of <paramref name="value"/> filed under <paramref name="key"/>.
	/// </summary>
	/// <remarks>
	/// When the letter's record holds the same attachment under the same key, its recorded
	/// identity is used; otherwise the identity is derived from the key and the value.
	/// </remarks>
	internal string Identity(string key, PdfObject value) =>
		_identities.TryGetValue(value, out var found) && found.Key == key ? found.Identity : AttachmentIdentity.Of(key, value);
}
