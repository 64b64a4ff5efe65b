using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Text;

using Garrarix.Pdf.Trust;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Gathers the trusted lists a network of trust is made of. It loads the list of lists and
/// checks it against its signing certificates. From its pointers, it loads all national
/// lists and checks each against theirs. The lists are cached in a folder when one is
/// given. They are assembled into a <see cref="TrustedListSet"/> whose
/// <see cref="TrustedListSet.Anchors"/> are the trust anchors of all countries.
/// </summary>
[UnsupportedOSPlatform("browser")]
public sealed class TrustedListLoader
{
	/// <summary>The greatest number of bytes such a list may be.</summary>
	public const int MaxListBytes = 64 * 1024 * 1024;

	/// <summary>Media type of a published list.</summary>
	public const string XmlMimeType = "application/vnd.etsi.tsl+xml";

	private readonly HttpClient _http;
	private readonly string? _cacheDirectory;
	private readonly TimeProvider _time;
	private readonly TimeSpan? _maxStaleness;

	public TrustedListLoader(HttpClient http, string? cacheDirectory = null,
		TimeProvider? time = null)
	{
		ArgumentNullException.ThrowIfNull(http);
		_http = http;
		_cacheDirectory = cacheDirectory;
		_time = time ?? TimeProvider.System;
	}

	/// <summary>The official location of the EU list of trusted lists.</summary>
	public static Uri EuLotlLocation { get; } = new("https://ec.europa.eu/tools/lotl/eu-lotl.xml");

	/// <summary>
	/// How long past its <c>NextUpdate</c> a list may be and still be used. Where a list
	/// has no <c>NextUpdate</c>, its issue date is used instead. A list with neither date
	/// counts as too old.
	/// A downloaded list that is older than this is not used, even though it holds.
	/// The cached copy is used instead, if there is one, with a note under
	/// <see cref="TrustedListSet.Problems"/>. <see langword="null"/> (the default) drops
	/// no list for being old.
	/// </summary>
	public TimeSpan? MaxStaleness
	{
		get => _maxStaleness;
		init
		{
			// Null turns the check off. Zero drops any list that is past its due date at all. A
			// negative value throws.
			if (value is { } maximum)
				ArgumentOutOfRangeException.ThrowIfLessThan(maximum, TimeSpan.Zero, nameof(value));
			_maxStaleness = value;
		}
	}

	/// <summary>
	/// Loads the list of lists, checks it against its signing certificates, then each list
	/// it points to against its own.
	/// </summary>
	/// <param name="lotlLocation">Where the list of lists is published — https.</param>
	/// <param name="lotlSigningCertificates">The certificates the list of lists is checked against.</param>
	public async Task<TrustedListSet> LoadAsync(Uri lotlLocation,
		IReadOnlyList<X509Certificate2> lotlSigningCertificates,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(lotlLocation);
		ArgumentNullException.ThrowIfNull(lotlSigningCertificates);
		if (lotlLocation.Scheme != Uri.UriSchemeHttps)
			throw new ArgumentException("The LOTL is downloaded over HTTPS only.",
				nameof(lotlLocation));
		// An empty signer list would leave the list of lists unchecked, so it is refused.
		if (lotlSigningCertificates.Count == 0)
			throw new ArgumentException("The LOTL must be checked against its signing " +
				"certificates.", nameof(lotlSigningCertificates));

		List<string> problems = [];
		// A failure of the list of lists throws, while a failed national list only adds a note and
		// is skipped.
		TrustedList lotl = await LoadListAsync(lotlLocation, lotlSigningCertificates,
				required: true, problems, cancellationToken)
			.ConfigureAwait(false);

		List<TrustedList> lists = [];
		foreach (TrustedListPointer pointer in lotl.Pointers)
		{
			// Pointers to lists in another format than XML are set aside.
			if (pointer.MimeType is not null
				&& pointer.MimeType != XmlMimeType)
				continue;
			// A pointer back to a list of lists is not followed.
			if (string.Equals(pointer.TslType,
				"http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUlistofthelists",
				StringComparison.Ordinal))
				continue;
			if (pointer.Location.Scheme != Uri.UriSchemeHttps)
			{
				problems.Add($"Skipped: The list of {pointer.Territory} is published at " +
					$"{pointer.Location}, not over HTTPS.");
				continue;
			}
			if (pointer.SigningCertificates.Count == 0)
			{
				// A pointer which lists no signing certificate cannot be checked.
				problems.Add($"Skipped: The pointer to the list of {pointer.Territory} " +
					"names no signing certificate.");
				continue;
			}
			TrustedList? list = await LoadListAsync(pointer.Location, pointer.SigningCertificates,
					required: false, problems, cancellationToken)
				.ConfigureAwait(false);
			// The reason has already been added to problems by LoadListAsync.
			if (list is null)
				continue;
			// A list naming another territory than the one it is pointed to for is set aside.
			if (pointer.Territory.Length > 0
				&& !string.Equals(list.Territory, pointer.Territory, StringComparison.OrdinalIgnoreCase))
			{
				problems.Add($"Skipped: The list at {pointer.Location} names the territory " +
					$"{list.Territory}, but the LOTL points to it for {pointer.Territory}.");
				continue;
			}
			// A list of another type than the pointer announces is set aside; pointers of the
			// EU list of lists that announce no type expect an EU generic list.
			string? expectedType = pointer.TslType
				?? (lotl.TslType == "http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUlistofthelists"
					? "http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUgeneric"
					: null);
			if (expectedType is not null
				&& !string.Equals(list.TslType, expectedType, StringComparison.Ordinal))
			{
				problems.Add($"Skipped: The list at {pointer.Location} has the type " +
					$"{list.TslType ?? "(none)"}, but the LOTL points to it as {expectedType}.");
				continue;
			}
			lists.Add(list);
		}
		// The list of lists is kept for its NextUpdate, but the set takes anchors only from the
		// lists it points to.
		return new TrustedListSet(lotl, lists, problems);
	}

	/// <summary>
	/// Gets the list at <paramref name="location"/>: From the cache while it is within its
	/// <c>NextUpdate</c>, otherwise downloaded, checked against
	/// <paramref name="signers"/> and written to the cache.
	/// When the download fails or does not hold, the cached copy, if there is one, is used.
	/// </summary>
	private async Task<TrustedList?> LoadListAsync(Uri location,
		IReadOnlyList<X509Certificate2> signers, bool required, List<string> problems,
		CancellationToken cancellationToken)
	{
		// One timestamp is taken for the whole decision, so the cache, rollback and staleness
		// checks all agree.
		DateTimeOffset now = _time.GetUtcNow();
		string? cachePath = CachePath(location);
		// The cached file is checked against the same signers as a download. A copy that fails is
		// treated as absent, so it is neither returned nor used as the rollback baseline.
		TrustedList? cached = cachePath is not null && File.Exists(cachePath)
			? TryRead(await File.ReadAllBytesAsync(cachePath, cancellationToken)
				.ConfigureAwait(false), signers)
			: null;
		// A cached copy is returned without a download only while it is before its NextUpdate. A
		// cached list with no NextUpdate is always downloaded again.
		if (cached?.NextUpdate is { } updateDue && now < updateDue)
			return cached;

		byte[] downloaded;
		try
		{
			downloaded = await DownloadAsync(location, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when ((exception is HttpRequestException
			or TaskCanceledException or InvalidDataException)
			&& !cancellationToken.IsCancellationRequested)
		{
			if (cached is not null && !TooStale(cached, now))
			{
				problems.Add($"Stale: {location} cannot be downloaded ({exception.Message}); " +
					$"the cached list of {cached.Territory} is used.");
				NoteOutdated(cached, location, now, problems);
				return cached;
			}
			if (cached is not null)
			{
				NoteDropped(cached, location, problems);
				// The rethrown exception keeps the type of the original, so callers catching by
				// type still match. Only the message gains the note about the dropped copy.
				if (required)
					throw WithDropped(exception, cached, location);
			}
			// Rethrows the original exception with its stack intact.
			if (required)
				throw;
			problems.Add($"Failed: {location} cannot be downloaded ({exception.Message}).");
			return null;
		}

		TrustedList list;
		try
		{
			list = TrustedList.Read(downloaded, signers);
		}
		catch (Exception exception) when (exception is CryptographicException or XmlException
			or FormatException)
		{
			if (cached is not null && !TooStale(cached, now))
			{
				problems.Add($"Stale: The list at {location} does not hold ({exception.Message}); " +
					$"the cached list of {cached.Territory} is used.");
				NoteOutdated(cached, location, now, problems);
				return cached;
			}
			if (cached is not null)
			{
				NoteDropped(cached, location, problems);
				if (required)
					throw WithDropped(exception, cached, location);
			}
			if (required)
				throw;
			problems.Add($"Failed: The list at {location} does not hold ({exception.Message}).");
			return null;
		}
		// A download without a readable sequence number cannot be compared with the
		// cached list and is not used.
		if (cached is not null && list.SequenceNumber <= 0 && cached.SequenceNumber > 0)
		{
			problems.Add($"Unreadable: The list at {location} has no readable sequence " +
				$"number (TSLSequenceNumber), so it cannot be compared with " +
				$"{cached.SequenceNumber} of the cached list of {cached.Territory}; the " +
				"download is not used.");
			return KeepCached(cached, location, now, required, problems,
				$"The list at {location} has no readable sequence number");
		}
		// A list going back to an older sequence number is not used.
		if (cached is not null && list.SequenceNumber < cached.SequenceNumber)
		{
			problems.Add($"Rollback: The list at {location} has the sequence number " +
				$"{list.SequenceNumber}, lower than {cached.SequenceNumber} of the cached " +
				$"list of {cached.Territory}; the download is not used.");
			return KeepCached(cached, location, now, required, problems,
				$"The list at {location} goes back from sequence number " +
				$"{cached.SequenceNumber} to {list.SequenceNumber}");
		}
		// With MaxStaleness of 7 days and NextUpdate on the 1st, the list is dropped from the 9th
		// (8 days over) but kept on the 8th (exactly 7).
		if (TooStale(list, now))
		{
			problems.Add($"Dropped: The downloaded list of {list.Territory} at {location} is " +
				$"overdue for longer than {MaxStaleness} and is not used.");
			// The cached copy may be null here, and then the list fails or, if required, throws.
			return KeepCached(cached, location, now, required, problems,
				$"The downloaded list at {location} is overdue for longer than {MaxStaleness} " +
				"(MaxStaleness)");
		}
		// An overdue list that is within MaxStaleness is still used, only with a note.
		NoteOutdated(list, location, now, problems);

		if (cachePath is not null)
		{
			// This is non-null here, because cachePath exists only when a cache folder is set.
			Directory.CreateDirectory(_cacheDirectory!);
			// Writing to a side file and then moving it means cachePath only ever holds a complete
			// list. Only downloads that passed the signature, sequence and staleness checks reach
			// the cache, and that cache becomes the next baseline.
			string temporary = cachePath + ".tmp";
			await File.WriteAllBytesAsync(temporary, downloaded, cancellationToken)
				.ConfigureAwait(false);
			File.Move(temporary, cachePath, overwrite: true);
		}
		return list;
	}

	/// <summary>
	/// The list which is used instead of a download which is not used: The cached list
	/// is kept while it is within <see cref="MaxStaleness"/>, otherwise it is dropped.
	/// Without a usable cached list, a required list is an error; any other list
	/// is merely not used, with a note.
	/// </summary>
	private TrustedList? KeepCached(TrustedList? cached, Uri location, DateTimeOffset now,
		bool required, List<string> problems, string reason)
	{
		if (cached is not null && !TooStale(cached, now))
		{
			problems.Add($"Stale: {reason}; the cached list of {cached.Territory} is used.");
			NoteOutdated(cached, location, now, problems);
			return cached;
		}
		if (cached is not null)
			NoteDropped(cached, location, problems);
		if (required)
			throw new InvalidDataException($"{reason}, and no usable cached copy exists.");
		problems.Add($"Failed: {reason}.");
		return null;
	}

	private static void NoteOutdated(TrustedList list, Uri location, DateTimeOffset now,
		List<string> problems)
	{
		// A list without NextUpdate never gets this note.
		if (list.NextUpdate is { } updateDue && updateDue <= now)
			problems.Add($"Outdated: The list of {list.Territory} at {location} was due " +
				$"for an update on {updateDue:yyyy-MM-dd}.");
	}

	/// <summary>
	/// Whether a list is past its NextUpdate (or issue date) for longer than
	/// <see cref="MaxStaleness"/>; a list with neither date is. Without a
	/// <see cref="MaxStaleness"/>, no list is.
	/// </summary>
	private bool TooStale(TrustedList list, DateTimeOffset now)
		=> MaxStaleness is { } maximum
			&& ((list.NextUpdate ?? list.IssueDate) is not { } basis
				|| now - basis > maximum);

	private void NoteDropped(TrustedList list, Uri location, List<string> problems)
		=> problems.Add($"Dropped: The cached list of {list.Territory} for {location} is " +
			$"overdue for longer than {MaxStaleness} and is not used.");

	/// <summary>
	/// Only the six types let through by the catch filters arrive here. The default arm covers
	/// CryptographicException.
	/// </summary>
	private Exception WithDropped(Exception exception, TrustedList cached, Uri location)
		=> exception switch
		{
			HttpRequestException requestException
				=> new HttpRequestException(
					$"{requestException.Message} The cached list of {cached.Territory} for " +
					$"{location} is overdue for longer than {MaxStaleness} (MaxStaleness) and " +
					"is not used.", requestException, requestException.StatusCode),
			TaskCanceledException
				=> new TaskCanceledException(
					$"{exception.Message} The cached list of {cached.Territory} for {location} " +
					$"is overdue for longer than {MaxStaleness} (MaxStaleness) and is not used.",
					exception),
			InvalidDataException
				=> new InvalidDataException(
					$"{exception.Message} The cached list of {cached.Territory} for {location} " +
					$"is overdue for longer than {MaxStaleness} (MaxStaleness) and is not used.",
					exception),
			XmlException
				=> new XmlException(
					$"{exception.Message} The cached list of {cached.Territory} for {location} " +
					$"is overdue for longer than {MaxStaleness} (MaxStaleness) and is not used.",
					exception),
			FormatException
				=> new FormatException(
					$"{exception.Message} The cached list of {cached.Territory} for {location} " +
					$"is overdue for longer than {MaxStaleness} (MaxStaleness) and is not used.",
					exception),
			_ => new CryptographicException(
				$"{exception.Message} The cached list of {cached.Territory} for {location} " +
				$"is overdue for longer than {MaxStaleness} (MaxStaleness) and is not used.",
				exception)
		};

	private async Task<byte[]> DownloadAsync(Uri location, CancellationToken cancellationToken)
	{
		using HttpResponseMessage response = await _http
			.GetAsync(location, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
			.ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		// ContentLength may be absent or wrong, so the read loop enforces the limit as well.
		if (response.Content.Headers.ContentLength > MaxListBytes)
			throw new InvalidDataException($"The list is larger than {MaxListBytes} bytes.");
		using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken)
			.ConfigureAwait(false);
		using MemoryStream buffer = new();
		// 81920 stays below the 85,000-byte large object heap threshold.
		byte[] chunk = new byte[81920];
		int count;
		while ((count = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
		{
			// Checked before writing, so the buffer never exceeds MaxListBytes (67,108,864 bytes).
			if (buffer.Length + count > MaxListBytes)
				throw new InvalidDataException($"The list is larger than {MaxListBytes} bytes.");
			buffer.Write(chunk, 0, count);
		}
		return buffer.ToArray();
	}

	/// <summary>A cached list which does not hold is treated as absent.</summary>
	private static TrustedList? TryRead(byte[] data,
		IReadOnlyList<X509Certificate2> signers)
	{
		try
		{
			return TrustedList.Read(data, signers);
		}
		catch (Exception exception) when (exception is CryptographicException or XmlException
			or FormatException)
		{
			return null;
		}
	}

	/// <summary>The file of a list in the cache; without a cache folder, none.</summary>
	private string? CachePath(Uri location)
	{
		if (_cacheDirectory is null)
			return null;
		// The SHA-256 of the absolute URI gives each location one fixed 64-character file name
		// that is valid on any file system.
		string name = Convert.ToHexStringLower(
			SHA256.HashData(Encoding.UTF8.GetBytes(location.AbsoluteUri)));
		return Path.Combine(_cacheDirectory, name + ".xml");
	}
}
