using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;

using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The versioned rule packs of the e-invoice rules, read from the JSON that ships as an embedded
/// resource.
/// </summary>
/// <remarks>
/// <para>
/// A pack belongs to a family and holds code lists, rule severities and the rules it removes,
/// adds and changes. A pack based on another (<c>basedOn</c>) takes that pack's data and adds its
/// own on top.
/// </para>
/// <para>
/// An invoice is checked against the newest pack of each family that is in force on the invoice
/// date; of two packs in force from the same date, the one published later wins. A pin names a
/// pack by its identifier or its version. A security fix keeps the published date of the pack it
/// fixes and takes effect no earlier than that pack.
/// </para>
/// </remarks>
public sealed class EInvoiceRulePackRegistry
{
	/// <summary>
	/// The version of the <c>einvoice-rule-packs.json</c> format this build reads, and the one it
	/// writes.
	/// </summary>
	public const int FormatVersion = 1;

	/// <summary>
	/// The largest rule pack JSON, in bytes, that is read.
	/// </summary>
	public const int MaxJsonBytes = 16 * 1024 * 1024;

	/// <summary>
	/// The most packs one rule pack JSON may hold.
	/// </summary>
	public const int MaxPacks = 1000;

	/// <summary>
	/// The longest chain of packs based on one another (<c>basedOn</c>) that is resolved.
	/// </summary>
	public const int MaxBaseDepth = 100;

	internal const string ResourceName = "Garrarix.Pdf.EInvoice.RulePacks.einvoice-rule-packs.json";

	/// <summary>
	/// ExecutionAndPublication runs LoadShipped once across threads. If it throws, Lazy keeps the
	/// exception and every later Default access throws it again.
	/// </summary>
	private static readonly Lazy<EInvoiceRulePackRegistry> Shipped = new(LoadShipped, LazyThreadSafetyMode.ExecutionAndPublication);

	private readonly Dictionary<string, EInvoiceRulePack> _byId;
	private readonly Dictionary<string, EInvoiceRulePack[]> _byFamily;
	private readonly Dictionary<string, DateOnly> _coverage;
	private readonly Dictionary<string, DateOnly> _inForce;
	/// <summary>
	/// These two caches are the only state written after construction; they are concurrent so that
	/// one registry can be shared across threads. GetOrAdd may run a factory more than once under
	/// contention, which costs only work, since the answers do not change.
	/// </summary>
	private readonly ConcurrentDictionary<string, EInvoiceRuleData> _data = new(StringComparer.Ordinal);
	private readonly ConcurrentDictionary<string, bool> _addedRules = new(StringComparer.Ordinal);

	private EInvoiceRulePackRegistry(IReadOnlyList<EInvoiceRulePack> packs)
	{
		Packs = packs;
		_byId = new Dictionary<string, EInvoiceRulePack>(packs.Count, StringComparer.OrdinalIgnoreCase);
		foreach (var p in packs)
			_byId[p.Id] = p;
		// _byId must be full before this loop and before Order runs, because Line looks bases up
		// in it.
		_coverage = new Dictionary<string, DateOnly>(packs.Count, StringComparer.OrdinalIgnoreCase);
		_inForce = new Dictionary<string, DateOnly>(packs.Count, StringComparer.OrdinalIgnoreCase);
		foreach (var p in packs)
		{
			// A security fix keeps the published date of the pack it fixes, and takes effect no
			// earlier than that pack.
			var line = Line(p);
			// Example: a fix published 2025-05-10 and in force from 2024-12-01, based on a pack
			// published 2024-09-01 and in force from 2025-01-01, gets coverage 2024-09-01 and is
			// in force from 2025-01-01.
			_coverage[p.Id] = line.Published;
			_inForce[p.Id] = p.InForceFrom > line.InForceFrom ? p.InForceFrom : line.InForceFrom;
		}
		_byFamily = packs
			.GroupBy(p => p.Family, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => Order(g), StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The rule packs that are included with this release.
	/// </summary>
	public static EInvoiceRulePackRegistry Default => Shipped.Value;

	/// <summary>
	/// Whether any pack of this registry, or of the default one, adds a rule.
	/// </summary>
	internal bool HasAddedRules =>
		Packs.Any(p => p.AddedRules.Count > 0)
		|| (!ReferenceEquals(this, Default) && Default.HasAddedRules);

	/// <summary>
	/// Whether a rule is one a pack of this registry, or of the default one, adds; the answer is
	/// kept for each rule asked about.
	/// </summary>
	internal bool IsAddedRule(string rule) => _addedRules.GetOrAdd(rule,
		static (r, registry) => registry.Packs.Any(p => p.Adds(r))
			|| (!ReferenceEquals(registry, Default) && Default.IsAddedRule(r)),
		this);

	/// <summary>
	/// The rule packs, in the order they were given.
	/// </summary>
	public IReadOnlyList<EInvoiceRulePack> Packs { get; }

	/// <summary>
	/// The families the packs belong to, in the order they are first named.
	/// </summary>
	public IReadOnlyCollection<string> Families => _byFamily.Keys;

	/// <summary>
	/// The registry of <paramref name="packs"/>; the identifiers are unique, and a pack based on
	/// another (<c>basedOn</c>) names a pack of this registry of its own family.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// Two packs have the same identifier, a pack is not valid, or a pack is based on a pack that
	/// is not in the registry or of another family.
	/// </exception>
	public static EInvoiceRulePackRegistry Create(IEnumerable<EInvoiceRulePack> packs)
	{
		var checkedPacks = Checked(packs);
		CheckBases(checkedPacks);
		return new EInvoiceRulePackRegistry(checkedPacks);
	}

	private static List<EInvoiceRulePack> Checked(IEnumerable<EInvoiceRulePack> packs)
	{
		ArgumentNullException.ThrowIfNull(packs);
		var checkedPacks = new List<EInvoiceRulePack>();
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The packs are enumerated once. Each pack is checked before the duplicate test, and
		// identifiers that differ only in case count as duplicates.
		foreach (var p in packs)
		{
			ArgumentNullException.ThrowIfNull(p, nameof(packs));
			Check(p);
			if (!ids.Add(p.Id))
				throw new ArgumentException("Two e-invoice rule packs have the identifier '" + p.Id + "'.", nameof(packs));
			checkedPacks.Add(p);
		}
		return checkedPacks;
	}

	/// <summary>
	/// Checks only each direct base; a cycle passes here and is handled by Line.
	/// </summary>
	private static void CheckBases(List<EInvoiceRulePack> packs)
	{
		var byId = new Dictionary<string, EInvoiceRulePack>(packs.Count, StringComparer.OrdinalIgnoreCase);
		foreach (var p in packs)
			byId[p.Id] = p;
		foreach (var p in packs)
		{
			if (p.BasedOn is not { } baseId)
				continue;
			if (!byId.TryGetValue(baseId, out var basePack))
				throw new ArgumentException(
					$"The e-invoice rule pack '{p.Id}' is based on '{baseId}', which is not in the registry; add the base, or leave 'basedOn' out of a pack that is not a security fix.", nameof(packs));
			if (!string.Equals(basePack.Family, p.Family, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException(
					$"The e-invoice rule pack '{p.Id}' of the family '{p.Family}' is based on '{basePack.Id}' of the family '{basePack.Family}'; a base belongs to the same family.", nameof(packs));
		}
	}

	/// <summary>
	/// The registry of the rule packs in a rule pack JSON; a pack based on another
	/// (<c>"basedOn"</c>) extends that one with what it gives.
	/// </summary>
	/// <exception cref="FormatException">
	/// The JSON is not valid: a pack is not valid, <c>basedOn</c> names a pack that is not in the
	/// JSON, the chain of bases is too deep, or a base is of another family.
	/// </exception>
	public static EInvoiceRulePackRegistry Load(ReadOnlySpan<byte> utf8Json)
	{
		var drafts = Read(utf8Json, null);
		try
		{
			return Create(drafts);
		}
		catch (ArgumentException ex)
		{
			// Create reports problems as ArgumentException; Load turns them into FormatException
			// so that every invalid JSON fails with one exception type.
			throw new FormatException("The e-invoice rule pack JSON is not valid: " + ex.Message, ex);
		}
	}

	/// <summary>
	/// A registry of this one's packs and <paramref name="packs"/>; a pack with the identifier of
	/// one of this one's replaces it, and another is added.
	/// </summary>
	public EInvoiceRulePackRegistry With(IEnumerable<EInvoiceRulePack> packs)
	{
		var checkedPacks = Checked(packs);
		var newById = checkedPacks.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
		var merged = new List<EInvoiceRulePack>(Packs.Count + checkedPacks.Count);
		// A replacement keeps the place of the pack it replaces, and new packs follow in their
		// given order. Packs built on a replaced pack keep the data they merged from it; only
		// their basedOn link is checked again.
		foreach (var p in Packs)
			merged.Add(newById.TryGetValue(p.Id, out var replacement) ? replacement : p);
		foreach (var p in checkedPacks)
		{
			if (!_byId.ContainsKey(p.Id))
				merged.Add(p);
		}
		CheckBases(merged);
		return new EInvoiceRulePackRegistry(merged);
	}

	/// <summary>
	/// A registry of this one's packs and the rule packs of a rule pack JSON, whose bases may be
	/// packs of this registry; a pack with the identifier of one of this one's replaces it, and
	/// another is added.
	/// </summary>
	/// <exception cref="FormatException">
	/// The JSON is not valid: a pack is not valid, <c>basedOn</c> names a pack that is neither in
	/// the JSON nor in the registry, the chain of bases is too deep, or a base is of another family.
	/// </exception>
	public EInvoiceRulePackRegistry WithJson(ReadOnlySpan<byte> utf8Json)
	{
		// Passing this registry lets JSON packs build on its packs; Load passes none.
		var drafts = Read(utf8Json, this);
		try
		{
			return With(drafts);
		}
		catch (ArgumentException ex)
		{
			throw new FormatException("The e-invoice rule pack JSON is not valid: " + ex.Message, ex);
		}
	}

	/// <summary>
	/// Whether the registry has the pack with the given identifier; the case of the identifier is
	/// not regarded.
	/// </summary>
	public bool TryGet(string id, [NotNullWhen(true)] out EInvoiceRulePack? pack)
	{
		pack = null;
		// The identifier is trimmed here; Family and the family passed to Select are not.
		return id is not null && _byId.TryGetValue(id.Trim(), out pack);
	}

	/// <summary>
	/// The pack with the given identifier.
	/// </summary>
	/// <exception cref="ArgumentException">The registry has no such pack.</exception>
	public EInvoiceRulePack Get(string id)
	{
		ArgumentNullException.ThrowIfNull(id);
		if (!TryGet(id, out var pack))
			throw new ArgumentException(
				$"There is no e-invoice rule pack '{id}'. Known packs: {string.Join(", ", Packs.Select(p => p.Id))}.", nameof(id));
		return pack;
	}

	/// <summary>
	/// The versions of a family, in the oldest first order.
	/// </summary>
	public IReadOnlyList<EInvoiceRulePack> Family(string family)
	{
		ArgumentNullException.ThrowIfNull(family);
		return _byFamily.TryGetValue(family, out var versions) ? versions : [];
	}

	/// <summary>
	/// The pack of a family an invoice dated <paramref name="date"/> is checked against: the pack
	/// <paramref name="pin"/> names by its identifier or its version, case not regarded, or else
	/// the newest pack of the family in force on the date, or the oldest one when none is; none
	/// when the family has no packs.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// The pin matches no pack of the family.
	/// </exception>
	public EInvoiceRulePack? Select(string family, DateOnly date, string? pin = null)
		=> Choose(family, date, pin, null, out _);

	/// <summary>
	/// The pack of a family an invoice dated <paramref name="date"/> is checked against, under a
	/// licence cutoff: without a pin, the newest pack in force on the date whose coverage date lies
	/// before <paramref name="updatesUntil"/>, or else the oldest covered pack, or else the oldest
	/// pack. A pin names a pack by its identifier or its version.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// The pin matches no pack of the family, or else matches a pack the cutoff does not cover.
	/// </exception>
	public EInvoiceRulePack? Select(string family, DateOnly date, string? pin, DateOnly? updatesUntil)
		=> Choose(family, date, pin, updatesUntil, out _);

	/// <summary>
	/// The coverage date of the pack: its published date, or for a security fix the published date
	/// of the pack it fixes, followed along a chain of fixes.
	/// </summary>
	public DateOnly CoverageDate(EInvoiceRulePack pack)
	{
		ArgumentNullException.ThrowIfNull(pack);
		// The cached date is used only for this registry's own instance; a pack from elsewhere
		// with the same identifier is worked out again against this registry's packs.
		return _byId.TryGetValue(pack.Id, out var own) && ReferenceEquals(own, pack) && _coverage.TryGetValue(pack.Id, out var date)
			? date
			: Coverage(pack);
	}

	/// <summary>
	/// Whether the licence cutoff <paramref name="updatesUntil"/> covers the pack: its coverage date
	/// lies before the cutoff. A pack of the <c>en16931-2026</c> family is always covered.
	/// </summary>
	public bool IsCovered(EInvoiceRulePack pack, DateOnly updatesUntil)
		=> string.Equals(pack?.Family, "en16931-2026", StringComparison.OrdinalIgnoreCase)
			|| CoverageDate(pack!) < updatesUntil;

	/// <summary>
	/// The newest version of a family, or none.
	/// </summary>
	public EInvoiceRulePack? Newest(string family)
	{
		var versions = Family(family);
		return versions.Count == 0 ? null : versions[^1];
	}

	/// <summary>
	/// The registry as a rule pack JSON, in the format that <see cref="Load"/> reads.
	/// </summary>
	public byte[] ToJson()
	{
		// The writer is disposed before WrittenSpan is read, since the bytes it still holds reach
		// the buffer only when it flushes.
		var buffer = new ArrayBufferWriter<byte>();
		// A fixed "\n" keeps the output the same on every platform.
		using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, NewLine = "\n" }))
			Write(writer);
		return buffer.WrittenSpan.ToArray();
	}

	/// <summary>
	/// Writes the registry to the <paramref name="writer"/>, as an object with a format version
	/// and a <c>packs</c> array.
	/// </summary>
	public void Write(Utf8JsonWriter writer)
	{
		ArgumentNullException.ThrowIfNull(writer);
		writer.WriteStartObject();
		writer.WriteNumber("version", FormatVersion);
		writer.WriteStartArray("packs");
		foreach (var pack in Packs)
			WritePack(writer, pack);
		writer.WriteEndArray();
		writer.WriteEndObject();
	}

	/// <summary>
	/// The packs an invoice of <paramref name="profile"/> dated <paramref name="date"/> is checked
	/// against: one of every rule pack family the profile lists and of every family in
	/// <paramref name="extraFamilies"/>, with the EN 16931 family always among them. A family is
	/// pinned through <paramref name="pins"/> by its name, and <paramref name="updatesUntil"/> is
	/// the licence cutoff.
	/// </summary>
	internal RulePackSelection SelectFor(
		EInvoiceProfile profile,
		DateOnly date,
		IReadOnlyDictionary<string, string>? pins,
		DateOnly? updatesUntil,
		IReadOnlyList<string>? extraFamilies = null)
	{
		var families = EInvoiceProfileRegistry.Default.Get(profile).RulePacks;
		extraFamilies ??= [];
		// Sized for both lists; repeated families are dropped by the overload below.
		var combined = new string[families.Count + extraFamilies.Count];
		var fill = 0;
		foreach (var family in families)
			combined[fill++] = family;
		foreach (var family in extraFamilies)
			combined[fill++] = family;
		return SelectFor(combined, date, pins, updatesUntil);
	}

	/// <summary>
	/// The pack of the EN 16931 family and of every family <paramref name="profileFamilies"/>
	/// lists, each pinned through <paramref name="pins"/> by family, with the packs the cutoff
	/// leaves uncovered.
	/// </summary>
	internal RulePackSelection SelectFor(
		IReadOnlyList<string> profileFamilies,
		DateOnly date,
		IReadOnlyDictionary<string, string>? pins,
		DateOnly? updatesUntil)
	{
		// The EN 16931 family is in every selection; a profile naming it again adds nothing.
		const string en16931 = "en16931";
		var families = new List<string> { en16931 };
		foreach (var family in profileFamilies)
		{
			// Duplicates are dropped without regard to case; the first spelling is kept, and EN
			// 16931 stays first.
			if (!families.Contains(family, StringComparer.OrdinalIgnoreCase))
				families.Add(family);
		}
		var selected = new List<EInvoiceRulePack>(families.Count);
		var uncovered = new List<EInvoiceRulePack>();
		foreach (var family in families)
		{
			string? pin = null;
			if (pins is not null)
			{
				// When several keys match the family apart from case, the last one enumerated
				// wins.
				foreach (var (pinFamily, pinVersion) in pins)
				{
					if (string.Equals(pinFamily, family, StringComparison.OrdinalIgnoreCase))
						pin = pinVersion;
				}
			}
			var pack = Choose(family, date, pin, updatesUntil, out var skipped);
			// A family without packs is left out, and nothing is listed as uncovered for it.
			if (pack is not null)
			{
				selected.Add(pack);
				uncovered.AddRange(skipped);
			}
		}
		return new RulePackSelection(selected, uncovered, updatesUntil, this);
	}

	private EInvoiceRulePack? Choose(
		string family,
		DateOnly date,
		string? pin,
		DateOnly? updatesUntil,
		out IReadOnlyList<EInvoiceRulePack> uncovered)
	{
		uncovered = [];
		var packs = Family(family);
		if (!string.IsNullOrWhiteSpace(pin))
		{
			// The first pack in family order whose identifier or version matches wins, and a pin
			// ignores the invoice date. A pin of only whitespace counts as no pin.
			var wanted = pin!.Trim();
			foreach (var p in packs)
			{
				if (!string.Equals(p.Id, wanted, StringComparison.OrdinalIgnoreCase)
					&& !string.Equals(p.Version, wanted, StringComparison.OrdinalIgnoreCase))
					continue;
				if (updatesUntil is { } cutoff && !IsCovered(p, cutoff))
					throw new ArgumentException(
						$"The pin '{wanted}' names the e-invoice rule pack '{p.Id}', published on {Iso(CoverageDate(p))}. The licence covers rule packs published before {Iso(cutoff)}.", nameof(pin));
				return p;
			}
			// Also reached when the family has no packs, so a pin on an unknown family throws
			// instead of returning none.
			throw new ArgumentException(
				$"The pin '{wanted}' names no e-invoice rule pack of the family '{family}'. Known packs: {(packs.Count == 0 ? "none" : string.Join(", ", packs.Select(p => p.Id)))}.", nameof(pin));
		}
		if (packs.Count == 0)
			return null;
		// The newest pack in force on the invoice date that the cutoff covers; when there is none,
		// the oldest covered pack, or else the oldest pack. The selected pack, when the cutoff does
		// not cover it, and the later packs in force on the date that it does not cover are listed
		// as uncovered.
		var inForce = -1;
		// Every pack is scanned and the last match kept. The family order puts later packs further
		// on, and each fix right after the pack it fixes, so the last match is the newest pack
		// allowed.
		for (var i = 0; i < packs.Count; i++)
		{
			if (InForce(packs[i]) <= date
				&& (updatesUntil is null || IsCovered(packs[i], updatesUntil.Value)))
				inForce = i;
		}
		if (inForce < 0)
		{
			inForce = 0;
			if (updatesUntil is { } holdBack)
			{
				for (var i = 0; i < packs.Count; i++)
				{
					if (IsCovered(packs[i], holdBack))
					{
						inForce = i;
						break;
					}
				}
			}
		}
		var selected = packs[inForce];
		// Example: family order A, A's fix, B; date 2025-03-01, cutoff 2024-06-01; A published
		// 2023-11-01, B published 2024-10-01 and in force on the date. B is not covered, but the
		// fix takes A's coverage date and is, so the fix is chosen and B is listed as uncovered.
		if (updatesUntil is { } hold)
		{
			var skipped = new List<EInvoiceRulePack>();
			if (!IsCovered(selected, hold))
				skipped.Add(selected);
			for (var i = inForce + 1; i < packs.Count; i++)
			{
				if (InForce(packs[i]) <= date && !IsCovered(packs[i], hold))
					skipped.Add(packs[i]);
			}
			uncovered = skipped;
		}
		return selected;
	}

	private DateOnly Coverage(EInvoiceRulePack pack) => Line(pack).Published;

	private DateOnly InForce(EInvoiceRulePack pack) => _inForce.TryGetValue(pack.Id, out var date) ? date : pack.InForceFrom;

	private EInvoiceRulePack Line(EInvoiceRulePack pack)
	{
		// Walks a security fix back through its bases to the first pack that is not a fix; an
		// unknown base or a cycle ends the walk, and a walk that ends on a fix returns the pack.
		var head = pack;
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		while (head.SecurityFix && head.BasedOn is { } baseId && seen.Add(head.Id) && _byId.TryGetValue(baseId, out var basePack))
			head = basePack;
		return head.SecurityFix ? pack : head;
	}

	private EInvoiceRulePack[] Order(IEnumerable<EInvoiceRulePack> family)
	{
		var roots = new List<EInvoiceRulePack>();
		var later = new Dictionary<EInvoiceRulePack, List<EInvoiceRulePack>>(ReferenceEqualityComparer.Instance);
		foreach (var p in family)
		{
			// A fix whose walk ends on a fix (an unknown base or a cycle) gets itself back from
			// Line and is ordered as a pack of its own.
			var line = Line(p);
			if (ReferenceEquals(line, p))
				roots.Add(p);
			else
				(later.TryGetValue(line, out var packs) ? packs : later[line] = []).Add(p);
		}
		var ordered = new List<EInvoiceRulePack>();
		// Packs that are not fixes are ordered by in-force date, then by published date, and each
		// is followed at once by its own fixes, ordered the same way. So a fix of an older pack
		// sits before a newer pack. This order uses the packs' own InForceFrom, not the dates
		// raised in the constructor.
		foreach (var p in roots.OrderBy(p => p.InForceFrom).ThenBy(p => p.Published))
		{
			ordered.Add(p);
			if (later.TryGetValue(p, out var packs))
				ordered.AddRange(packs.OrderBy(p => p.InForceFrom).ThenBy(p => p.Published));
		}
		return ordered.ToArray();
	}

	internal EInvoiceRuleData DataFor(IReadOnlyList<EInvoiceRulePack> packs)
	{
		// Pack identifiers contain neither '|' nor a case difference, so the joined identifiers
		// name one selection of this registry.
		var key = string.Join('|', packs.Select(p => p.Id));
		return _data.GetOrAdd(key,
			static (_, selected) => new EInvoiceRuleData(selected, () => EInvoiceRuleData.Shipped),
			packs);
	}

	private static EInvoiceRulePackRegistry LoadShipped()
	{
		using var stream = typeof(EInvoiceRulePackRegistry).Assembly.GetManifestResourceStream(ResourceName)
			?? throw new InvalidOperationException("The embedded e-invoice rule packs '" + ResourceName + "' are missing from this build.");
		using var memory = new MemoryStream();
		stream.CopyTo(memory);
		// GetBuffer returns the whole internal array, which can be longer than what was written,
		// hence the slice to Length.
		return Load(memory.GetBuffer().AsSpan(0, (int)memory.Length));
	}

	private static void Check(EInvoiceRulePack p)
	{
		if (!IsName(p.Id))
			throw new ArgumentException($"The e-invoice rule pack identifier '{p.Id}' must be lower-case letters, digits, '-', '_' and '.'.", nameof(p));
		if (!IsName(p.Family))
			throw new ArgumentException($"The e-invoice rule pack '{p.Id}' has the family '{p.Family}'; use lower-case letters, digits, '-', '_' and '.'.", nameof(p));
		if (string.IsNullOrWhiteSpace(p.Version) || string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.ReleaseNote))
			throw new ArgumentException("The e-invoice rule pack '" + p.Id + "' needs a version, a name and a release note.", nameof(p));
		if (p.SecurityFix && p.BasedOn is null)
			throw new ArgumentException("The e-invoice rule pack '" + p.Id + "' is a security fix without 'basedOn'; a security fix names the pack it fixes.", nameof(p));
		if (p.Effective is { } eff && eff < p.Published)
			throw new ArgumentException($"The e-invoice rule pack '{p.Id}' applies from {Iso(eff)}, before it was published on {Iso(p.Published)}.", nameof(p));
		ArgumentNullException.ThrowIfNull(p.CodeLists, nameof(p));
		ArgumentNullException.ThrowIfNull(p.Severities, nameof(p));
		ArgumentNullException.ThrowIfNull(p.RemovedRules, nameof(p));
		ArgumentNullException.ThrowIfNull(p.AddedRules, nameof(p));
		ArgumentNullException.ThrowIfNull(p.ChangedRules, nameof(p));
		foreach (var (name, codes) in p.CodeLists)
		{
			if (!IsName(name) || codes is null || codes.Any(string.IsNullOrWhiteSpace))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' has the code list '{name}' without codes, with an empty code, or with a name that is not lower-case letters, digits, '-', '_' and '.'.", nameof(p));
		}
		foreach (var (rule, severity) in p.Severities)
		{
			// Enum.IsDefined rejects a severity cast from a number the enum does not name.
			if (!IsRulePattern(rule) || !Enum.IsDefined(severity))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' gives the rule '{rule}' a severity; a rule is not empty and has at most one '*', at its end, and the severity is fatal or warning.", nameof(p));
		}
		foreach (var rule in p.RemovedRules)
		{
			if (!IsRulePattern(rule))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' removes the rule '{rule}'; a rule is not empty and has at most one '*', at its end.", nameof(p));
		}
		foreach (var rule in p.AddedRules.Concat(p.ChangedRules))
		{
			if (!IsRulePattern(rule))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' adds or changes the rule '{rule}'; a rule is not empty and has at most one '*', at its end.", nameof(p));
		}
		// Check runs on resolved packs, so a required list may come from the base.
		foreach (var required in EInvoiceRuleData.RequiredLists(p.Family))
		{
			if (!p.CodeLists.ContainsKey(required))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' of the family '{p.Family}' has no code list '{required}'. A pack of this family needs: {string.Join(", ", EInvoiceRuleData.RequiredLists(p.Family))}; write it on top of an older pack with 'basedOn' to take the lists you do not change.", nameof(p));
		}
		foreach (var name in EInvoiceRuleData.NumericLists)
		{
			// NumberStyles.None allows digits only: no sign, no spaces. A value outside the int
			// range also fails.
			if (p.CodeLists.TryGetValue(name, out var numbers)
				&& numbers.Any(c => !int.TryParse(c, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' has the code list '{name}' with a code that is not a number.", nameof(p));
		}
		if (p.CodeLists.TryGetValue("currency-minor-units", out var minorUnits)
			&& minorUnits.Any(c => !EInvoiceRuleData.TryParseMinorUnit(c, out _, out _)))
			throw new ArgumentException($"The e-invoice rule pack '{p.Id}' has the code list '{"currency-minor-units"}' with an entry that is not CODE:DIGITS, such as JPY:0, with at most 6 digits.", nameof(p));
		foreach (var name in EInvoiceRuleData.DecimalLists)
		{
			if (p.CodeLists.TryGetValue(name, out var numbers)
				&& numbers.Any(c => !decimal.TryParse(c, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _)))
				throw new ArgumentException($"The e-invoice rule pack '{p.Id}' has the code list '{name}' with a code that is not a decimal number such as 5.5.", nameof(p));
		}
	}

	/// <summary>
	/// Only lower-case ASCII letters, digits, '-', '_' and '.'. So no identifier holds '|' or a
	/// capital, which the key in DataFor relies on.
	/// </summary>
	private static bool IsName(string value)
		=> !string.IsNullOrWhiteSpace(value) && value.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.');

	/// <summary>
	/// Accepts BR-CO-15 or BR-CO-*; rejects "*", BR-*-1, blanks, and text with surrounding
	/// whitespace.
	/// </summary>
	private static bool IsRulePattern(string rule)
		=> !string.IsNullOrWhiteSpace(rule) && rule != "*" && rule.Trim() == rule
			&& rule.IndexOf('*', StringComparison.Ordinal) is var star
			&& (star < 0 || star == rule.Length - 1);

	private static string Iso(DateOnly date)
		=> date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

	private sealed record PackDraft(
		string Id,
		string Family,
		string Version,
		string Name,
		DateOnly Published,
		DateOnly? Effective,
		string? BasedOn,
		bool SecurityFix,
		string ReleaseNote,
		string? Source,
		string? Licence,
		Dictionary<string, IReadOnlyList<string>> CodeLists,
		Dictionary<string, (string[] Add, string[] Remove)> CodeListChanges,
		Dictionary<string, EInvoiceSeverity> Severities,
		IReadOnlyList<string> RemovedRules,
		IReadOnlyList<string> AddedRules,
		IReadOnlyList<string> ChangedRules);

	private static List<EInvoiceRulePack> Read(ReadOnlySpan<byte> utf8Json, EInvoiceRulePackRegistry? bases)
	{
		// Checked before the bytes are copied and parsed.
		if (utf8Json.Length > MaxJsonBytes)
			throw new FormatException($"The e-invoice rule pack JSON has {utf8Json.Length} bytes; at most {MaxJsonBytes} are read.");
		try
		{
			// JsonDocument.Parse keeps the memory it parses and cannot hold a span, so the bytes
			// are first copied into an array.
			using var document = JsonDocument.Parse(utf8Json.ToArray());
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				throw new FormatException("The e-invoice rule pack JSON is not an object.");
			// Stays 0 when the JSON gives no version, which the check below rejects.
			var version = 0;
			JsonElement? packs = null;
			foreach (var property in root.EnumerateObject())
			{
				switch (property.Name)
				{
					case "version":
						version = property.Value.GetInt32();
						break;
					case "packs":
						packs = property.Value;
						break;
					// Metadata an authoring tool adds.
					case "$schema":
					case "$comment":
						break;
					default:
						throw new FormatException($"The e-invoice rule pack JSON has an unknown property '{property.Name}'.");
				}
			}
			if (version != FormatVersion)
				throw new FormatException($"The e-invoice rule pack JSON has format version {version}; this build reads version {FormatVersion}.");
			if (packs is not { ValueKind: JsonValueKind.Array } array)
				throw new FormatException("The e-invoice rule pack JSON has no 'packs' array.");
			// Checked before any pack is read.
			if (array.GetArrayLength() > MaxPacks)
				throw new FormatException($"The e-invoice rule pack JSON has {array.GetArrayLength()} packs; at most {MaxPacks} are read.");
			var drafts = new List<PackDraft>();
			var byId = new Dictionary<string, PackDraft>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in array.EnumerateArray())
			{
				var draft = ReadPack(item);
				// Identifiers are compared without regard to case, so each identifier appears once
				// among the drafts Resolve looks up.
				if (!byId.TryAdd(draft.Id, draft))
					throw new FormatException($"Two e-invoice rule packs of the JSON have the identifier '{draft.Id}'.");
				drafts.Add(draft);
			}
			// A pack built on another one resolves to the pack with the rules, the code lists and
			// the severities of both; a base the data does not hold is looked up in the registry
			// the JSON extends; a Load resolves only against the data, and a base nothing resolves
			// cannot be read.
			var resolved = new Dictionary<string, (EInvoiceRulePack Pack, int Depth)>(StringComparer.OrdinalIgnoreCase);
			var packs_ = new List<EInvoiceRulePack>(drafts.Count);
			foreach (var draft in drafts)
				packs_.Add(Resolve(draft, byId, resolved, bases));
			return packs_;
		}
		catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
		{
			throw new FormatException("The e-invoice rule pack JSON is not valid: " + ex.Message, ex);
		}
	}

	private static EInvoiceRulePack Resolve(
		PackDraft draft,
		Dictionary<string, PackDraft> drafts,
		Dictionary<string, (EInvoiceRulePack Pack, int Depth)> resolved,
		EInvoiceRulePackRegistry? bases)
	{
		if (resolved.TryGetValue(draft.Id, out var done))
			return done.Pack;
		// The chain of bases, from the pack asked about to the closest resolved one or the last one.
		var chain = new List<PackDraft>();
		var onChain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		EInvoiceRulePack? basePack = null;
		var depth = 0;
		for (PackDraft? current = draft; ;)
		{
			// A cycle is caught at the first identifier seen twice, and the message names that
			// pack.
			if (!onChain.Add(current!.Id))
				throw new FormatException("The e-invoice rule pack '" + current.Id + "' is its own base, directly or through others.");
			chain.Add(current);
			if (chain.Count > MaxBaseDepth)
				throw TooDeep(draft.Id);
			if (current.BasedOn is not { } baseId)
				break;
			if (resolved.TryGetValue(baseId, out var had))
			{
				(basePack, depth) = had;
				break;
			}
			// A base in the JSON is taken before a registry pack with the same identifier, so a
			// JSON that also replaces that pack builds on its own copy of it.
			if (!drafts.TryGetValue(baseId, out var next))
			{
				if (bases is null || !bases.TryGet(baseId, out basePack))
					throw new FormatException($"The e-invoice rule pack '{current.Id}' is based on '{baseId}', which is neither in the JSON nor in the registry.");
				depth = 1;
				break;
			}
			current = next;
		}
		// Example: a base already resolved at depth 98 plus a chain of 3 drafts gives 101, more
		// than MaxBaseDepth, so the read fails although neither part is too deep alone.
		if (depth + chain.Count > MaxBaseDepth)
			throw TooDeep(draft.Id);
		// Builds from the far end of the chain towards the pack asked about, so each pack merges
		// onto a base that already holds everything beneath it. Every pack built on the way is
		// recorded, so a later draft on the same chain stops there. A base taken from the registry
		// counts as depth 1, whatever lies under it.
		for (var i = chain.Count - 1; i >= 0; i--)
		{
			basePack = Build(chain[i], basePack);
			depth++;
			resolved[chain[i].Id] = (basePack, depth);
		}
		return basePack!;
	}

	private static FormatException TooDeep(string id)
		=> new($"The e-invoice rule pack '{id}' sits on a chain of more than {MaxBaseDepth} packs ('basedOn'); write a full pack instead of a long chain of changes.");

	private static EInvoiceRulePack Build(PackDraft draft, EInvoiceRulePack? basePack)
	{
		// Also covers a base taken from the registry, before CheckBases checks the merged list
		// again.
		if (basePack is not null && !string.Equals(basePack.Family, draft.Family, StringComparison.OrdinalIgnoreCase))
			throw new FormatException($"The e-invoice rule pack '{draft.Id}' of the family '{draft.Family}' is based on '{basePack.Id}' of the family '{basePack.Family}'; a base belongs to the same family.");
		// Everything is accumulated into new lists: a registry already built may be served to
		// two threads while a second JSON still resolves against it, so a pack is never
		// written to after it has been handed out.
		var codeLists = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
		var severities = new Dictionary<string, EInvoiceSeverity>(StringComparer.Ordinal);
		var removed = new List<string>();
		var added = new List<string>();
		var changed = new List<string>();
		if (basePack is not null)
		{
			// The base's data comes first; the pack's own data goes on top.
			foreach (var (name, codes) in basePack.CodeLists)
				codeLists[name] = codes;
			foreach (var (rule, severity) in basePack.Severities)
				severities[rule] = severity;
			removed.AddRange(basePack.RemovedRules);
			added.AddRange(basePack.AddedRules);
			changed.AddRange(basePack.ChangedRules);
		}
		foreach (var (name, codes) in draft.CodeLists)
			codeLists[name] = codes;
		foreach (var (name, (add, remove)) in draft.CodeListChanges)
		{
			// The list must exist once the base's lists and the pack's own lists are laid down.
			// Removals go first, then additions not already present are appended. Example: A,B,C
			// with remove B and add C,D gives A,C,D.
			if (!codeLists.TryGetValue(name, out var current))
				throw new FormatException($"The e-invoice rule pack '{draft.Id}' changes the code list '{name}', which its base does not have.");
			var take = new HashSet<string>(remove, StringComparer.Ordinal);
			var codes = current.Where(c => !take.Contains(c)).ToList();
			var held = new HashSet<string>(codes, StringComparer.Ordinal);
			foreach (var code in add)
			{
				if (held.Add(code))
					codes.Add(code);
			}
			codeLists[name] = codes;
		}
		foreach (var (rule, severity) in draft.Severities)
			severities[rule] = severity;
		// The base's removed rules stay removed; the pack's own are added once.
		var removedAll = new HashSet<string>(removed, StringComparer.Ordinal);
		foreach (var rule in draft.RemovedRules)
		{
			if (removedAll.Add(rule))
				removed.Add(rule);
		}
		// Adds each rule once and leaves the rules the base already had in their places.
		void Append(List<string> target, IReadOnlyList<string> rules)
		{
			var held = new HashSet<string>(target, StringComparer.Ordinal);
			foreach (var rule in rules)
			{
				if (held.Add(rule))
					target.Add(rule);
			}
		}
		Append(added, draft.AddedRules);
		Append(changed, draft.ChangedRules);
		return new EInvoiceRulePack
		{
			Id = draft.Id,
			Family = draft.Family,
			Version = draft.Version,
			Name = draft.Name,
			Published = draft.Published,
			Effective = draft.Effective,
			BasedOn = draft.BasedOn,
			SecurityFix = draft.SecurityFix,
			ReleaseNote = draft.ReleaseNote,
			Source = draft.Source,
			Licence = draft.Licence,
			CodeLists = codeLists,
			Severities = severities,
			RemovedRules = removed,
			AddedRules = added,
			ChangedRules = changed,
		};
	}

	private static PackDraft ReadPack(JsonElement item)
	{
		if (item.ValueKind != JsonValueKind.Object)
			throw new FormatException("An entry of 'packs' is not an object.");
		string? id = null, family = null, version = null, name = null, basedOn = null, releaseNote = null, source = null, licence = null;
		DateOnly? published = null, effective = null;
		var securityFix = false;
		var codeLists = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
		var changedCodes = new Dictionary<string, (string[] Add, string[] Remove)>(StringComparer.Ordinal);
		var severities = new Dictionary<string, EInvoiceSeverity>(StringComparer.Ordinal);
		IReadOnlyList<string> removed = [], added = [], changed = [];
		foreach (var property in item.EnumerateObject())
		{
			var value = property.Value;
			switch (property.Name)
			{
				case "id": id = value.GetString(); break;
				case "family": family = value.GetString(); break;
				case "version": version = value.GetString(); break;
				case "name": name = value.GetString(); break;
				case "published": published = ReadDate(value, "published"); break;
				case "effective": effective = value.ValueKind == JsonValueKind.Null ? null : ReadDate(value, "effective"); break;
				case "basedOn": basedOn = value.ValueKind == JsonValueKind.Null ? null : value.GetString(); break;
				case "securityFix": securityFix = value.GetBoolean(); break;
				case "releaseNote": releaseNote = value.GetString(); break;
				case "source": source = value.ValueKind == JsonValueKind.Null ? null : value.GetString(); break;
				case "licence": licence = value.ValueKind == JsonValueKind.Null ? null : value.GetString(); break;
				case "codeLists":
					foreach (var list in value.EnumerateObject())
						codeLists[list.Name] = Strings(list.Value);
					break;
				case "codeListChanges":
					foreach (var list in value.EnumerateObject())
						changedCodes[list.Name] = ReadChange(list.Value, list.Name);
					break;
				case "severities":
					foreach (var entry in value.EnumerateObject())
					{
						// Case is not regarded, and "error" is read as fatal; null or any other
						// value ends the read. Only fatal and warning are ever written back.
						severities[entry.Name] = entry.Value.GetString()?.ToLowerInvariant() switch
						{
							"fatal" or "error" => EInvoiceSeverity.Fatal,
							"warning" => EInvoiceSeverity.Warning,
							var s => throw new FormatException($"'{s}' is not a severity; use fatal or warning."),
						};
					}
					break;
				case "removedRules": removed = Strings(value); break;
				case "addedRules": added = Strings(value); break;
				case "changedRules": changed = Strings(value); break;
				// Unknown names are rejected here, including $schema and $comment, which only the
				// top level accepts.
				default:
					throw new FormatException($"A rule pack has an unknown property '{property.Name}'.");
			}
		}
		return new PackDraft(
			id ?? throw new FormatException("A rule pack has no 'id'."),
			family ?? throw new FormatException($"The rule pack '{id}' has no 'family'."),
			version ?? throw new FormatException($"The rule pack '{id}' has no 'version'."),
			name ?? throw new FormatException($"The rule pack '{id}' has no 'name'."),
			published ?? throw new FormatException($"The rule pack '{id}' has no 'published' date."),
			effective,
			basedOn,
			securityFix,
			releaseNote ?? throw new FormatException($"The rule pack '{id}' has no 'releaseNote'."),
			source,
			licence,
			codeLists,
			changedCodes,
			severities,
			removed,
			added,
			changed);
	}

	private static (string[] Add, string[] Remove) ReadChange(JsonElement value, string name)
	{
		var add = Array.Empty<string>();
		var remove = Array.Empty<string>();
		foreach (var property in value.EnumerateObject())
		{
			switch (property.Name)
			{
				case "add": add = Strings(property.Value); break;
				case "remove": remove = Strings(property.Value); break;
				default:
					throw new FormatException($"The change of the code list '{name}' has an unknown property '{property.Name}'; use add and remove.");
			}
		}
		return (add, remove);
	}

	private static DateOnly ReadDate(JsonElement value, string name)
		=> DateOnly.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
			? date
			: throw new FormatException($"The date '{name}' ({value.GetString()}) is not a date in the form yyyy-MM-dd.");

	private static string[] Strings(JsonElement value)
		=> value.EnumerateArray().Select(e => e.GetString() ?? throw new FormatException("A list holds null instead of a text.")).ToArray();

	/// <summary>
	/// A pack is written as resolved: with the data merged from its base, with its basedOn, and
	/// without codeListChanges. Reading it back merges it onto the base again; its own lists
	/// overwrite the base's, and the de-duplicated rule lists gain nothing, so the data comes out
	/// the same.
	/// </summary>
	private static void WritePack(Utf8JsonWriter w, EInvoiceRulePack p)
	{
		w.WriteStartObject();
		w.WriteString("id", p.Id);
		w.WriteString("family", p.Family);
		w.WriteString("version", p.Version);
		w.WriteString("name", p.Name);
		w.WriteString("published", Iso(p.Published));
		if (p.Effective is { } effective)
			w.WriteString("effective", Iso(effective));
		if (p.BasedOn is not null)
			w.WriteString("basedOn", p.BasedOn);
		if (p.SecurityFix)
			w.WriteBoolean("securityFix", true);
		w.WriteString("releaseNote", p.ReleaseNote);
		if (p.Source is not null)
			w.WriteString("source", p.Source);
		if (p.Licence is not null)
			w.WriteString("licence", p.Licence);
		w.WriteStartObject("codeLists");
		foreach (var (name, codes) in p.CodeLists)
		{
			w.WriteStartArray(name);
			foreach (var code in codes)
				w.WriteStringValue(code);
			w.WriteEndArray();
		}
		w.WriteEndObject();
		w.WriteStartObject("severities");
		foreach (var (rule, severity) in p.Severities)
			w.WriteString(rule, severity == EInvoiceSeverity.Fatal ? "fatal" : "warning");
		w.WriteEndObject();
		// removedRules is always written, even when empty; addedRules and changedRules only when
		// they hold rules. The reader takes a missing list as empty.
		WriteRules(w, "removedRules", p.RemovedRules);
		if (p.AddedRules.Count > 0)
			WriteRules(w, "addedRules", p.AddedRules);
		if (p.ChangedRules.Count > 0)
			WriteRules(w, "changedRules", p.ChangedRules);
		w.WriteEndObject();
	}

	private static void WriteRules(Utf8JsonWriter w, string name, IReadOnlyList<string> rules)
	{
		w.WriteStartArray(name);
		foreach (var rule in rules)
			w.WriteStringValue(rule);
		w.WriteEndArray();
	}
}
