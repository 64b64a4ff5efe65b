namespace Garrarix.Pdf.Merge;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// A bundle of a plan: its number, how its letters were bundled, what they were bundled by,
/// its tray and how many letters it holds.
/// </summary>
/// <param name="Number">The bundle's number, from 1.</param>
/// <param name="Kind">How the letters of this run were bundled.</param>
/// <param name="Key">The postcode or the region the bundle was bundled by, or the country for a foreign run; empty for the mixed run.</param>
/// <param name="Tray">The tray the bundle is to go into, or 0 when the order has no tray capacity.</param>
/// <param name="Records">The number of letters in the bundle.</param>
public sealed record MergeBundle(int Number, MergeBundleKind Kind, string Key, int Tray, int Records) {
  /// <summary>The name of the bundle's kind: postcode, region, mixed or foreign.</summary>
  public string KindName => this.Kind switch {
    MergeBundleKind.Postcode => "postcode",
    MergeBundleKind.Region => "region",
    MergeBundleKind.Mixed => "mixed",
    _ => "foreign"
  };
}

/// <summary>
/// A set of letters in the order the national postal service takes them, in the
/// bundles it asks for.
/// </summary>
/// <param name="Records">The set itself, in that order; each letter names its bundle.</param>
/// <param name="Bundles">The bundles, in the order the letters are in.</param>
/// <param name="Warnings">Anything the arrangement went about in a way the caller ought to know about.</param>
public sealed record MergeBundlePlan(IReadOnlyList<MergeRecord> Records, IReadOnlyList<MergeBundle> Bundles, IReadOnlyList<MergeWarning> Warnings);

/// <summary>
/// The Deutsche Post's rules for bundling standard letters, which <see cref="DeutschePostOrder"/>
/// arranges a set of letters against.
/// </summary>
/// <remarks>
/// Letters are sorted into postcode bundles of a minimum size, the letters left over are
/// bundled by region, bundles may be limited in size, and trays may be given a capacity
/// that no bundle is split across.
/// </remarks>
public sealed record DeutschePostOptions {
  /// <summary>The fewest letters a bundle by postcode may hold. The last bundle of each postcode may hold fewer.</summary>
  public int MinPostcodeBundle { get; init; } = 10;

  /// <summary>The fewest letters a bundle by region may hold. The last bundle of each region may hold fewer.</summary>
  public int MinRegionBundle { get; init; } = 10;

  /// <summary>The most letters a bundle may hold, or none for no limit.</summary>
  public int? MaxBundleSize { get; init; }

  /// <summary>The letters a tray holds, or none for no capacity.</summary>
  public int? TrayCapacity { get; init; }

  /// <summary>The country that counts as domestic.</summary>
  public string DomesticCountry { get; init; } = "DE";

  /// <summary>The field holding the postcode.</summary>
  public string PostalCodeField { get; init; } = default !;

  /// <summary>The field holding the country, if any.</summary>
  public string? CountryField { get; init; }

  /// <summary>The default rules: at least ten letters to a postcode or region bundle, with no bundle size limit and no tray capacity.</summary>
  public static DeutschePostOptions Default { get; } = new();
}

/// <summary>
/// Keeps a set of letters in the order the national postal service takes it, in
/// the bundles it asks for, for the German standard letter index.
/// </summary>
/// <remarks>
/// The domestic letters are sorted into postcode bundles of at least the minimum size,
/// the letters left over into region bundles of at least the minimum size, and the
/// rest, together with letters without a valid postcode, into one mixed bundle. Foreign
/// letters run last, a run for each country. Runs are split to the largest bundle size,
/// and with a tray capacity each bundle goes whole into a tray.
/// </remarks>
public sealed class DeutschePostOrder : IComparer<MergeRecord> {
  private readonly IComparer<MergeRecord> _postal;

  /// <summary>Keeps letters in the order for the standard letter index.</summary>
  /// <param name="options">The service's rules; <see cref="DeutschePostOptions.Default" /> when omitted.</param>
  public DeutschePostOrder(DeutschePostOptions? options = null) {
    this.Options = options ?? DeutschePostOptions.Default;
    ArgumentOutOfRangeException.ThrowIfLessThan(this.Options.MinPostcodeBundle, 1, nameof(options));
    ArgumentOutOfRangeException.ThrowIfLessThan(this.Options.MinRegionBundle, 1, nameof(options));
    // A null limit does not match the pattern, so leaving a limit unset passes this check.
    if (this.Options.MaxBundleSize is <= 0 || this.Options.TrayCapacity is <= 0) {
      throw new ArgumentOutOfRangeException(nameof(options), "MaxBundleSize and TrayCapacity must be at least 1.");
    }
    this._postal = MergeOrder.Postal(this.Options.PostalCodeField, this.Options.CountryField, this.Options.DomesticCountry);
  }

  /// <summary>The rules this arranges against.</summary>
  public DeutschePostOptions Options { get; }

  /// <inheritdoc />
  public int Compare(MergeRecord x, MergeRecord y) => this._postal.Compare(x, y);

  /// <summary>
  /// Writes the order, from the domestic postcode order: postcode bundles, then the rest
  /// bundled by region, then the outstanding letters, then the foreign
  /// ones, a run for each country.
  /// </summary>
  /// <param name="records">The set to arrange.</param>
  /// <returns>The arranged set and its bundles in the order DHL asks for.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="records" /> is null.</exception>
  public MergeBundlePlan Arrange(IEnumerable<MergeRecord> records) {
    ArgumentNullException.ThrowIfNull(records);
    // The letters are copied into a new list before sorting, so the caller's sequence is not
    // reordered. List.Sort is not stable, so letters that compare equal have no fixed relative
    // order.
    var sorted = records.ToList();
    sorted.Sort(this._postal);

    var warnings = new List<MergeWarning>();
    // This checks the input before any bundle fields are written. A field is reported once if any
    // letter holds it.
    WarnOverwritten(sorted, warnings);

    var domestic = new List<(MergeRecord Record, string Postcode)>();
    var outstanding = new List<MergeRecord>();
    var foreign = new List<MergeRecord>();
    foreach (var record in sorted) {
      // Without a configured CountryField, the field "country" is read. A missing or blank country
      // counts as domestic.
      var country = (record.Text(this.Options.CountryField ?? "country") ?? string.Empty).Trim();
      if (country.Length > 0 && !string.Equals(country, this.Options.DomesticCountry, StringComparison.OrdinalIgnoreCase)) {
        foreign.Add(record);
        continue;
      }
      var postcode = MergeOrder.PostalCode(record, this.Options.PostalCodeField);
      // Only five ASCII digits count as a valid postcode. IndexOfAnyExceptInRange returns -1 when
      // every character is a digit.
      if (postcode.Length == 5 && postcode.AsSpan().IndexOfAnyExceptInRange('0', '9') < 0) {
        domestic.Add((record, postcode));
      } else {
        warnings.Add(new MergeWarning(record.Number, postcode.Length == 0
          ? "The record has no postcode; it goes into the mixed bundle."
          : $"The postcode '{postcode}' is not five digits; the record goes into the mixed bundle."));
        outstanding.Add(record);
      }
    }

    // The runs, in the order they are to go in: postcode bundles, then region bundles
    // over what is left, then the rest in a bundle of its own, then the foreign letters.
    var runs = new List<(MergeBundleKind Kind, string Key, List<MergeRecord> Records)>();
    var leftover = new List<(MergeRecord Record, string Postcode)>();
    // GroupBy yields groups in order of each key's first appearance and keeps source order within
    // a group. The runs therefore follow the postal sort.
    foreach (var postcode in domestic.GroupBy(r => r.Postcode, StringComparer.Ordinal)) {
      var group = postcode.ToList();
      if (group.Count >= this.Options.MinPostcodeBundle)
        runs.Add((MergeBundleKind.Postcode, postcode.Key, group.Select(i => i.Record).ToList()));
      else
        leftover.AddRange(group);
    }

    var mixed = new List<MergeRecord>();
    // Every leftover postcode is exactly five digits, so the slice always succeeds. The region is
    // the first two digits.
    foreach (var region in leftover.GroupBy(r => r.Postcode[..2], StringComparer.Ordinal)) {
      var group = region.Select(i => i.Record).ToList();
      if (group.Count >= this.Options.MinRegionBundle)
        runs.Add((MergeBundleKind.Region, region.Key, group));
      else
        mixed.AddRange(group);
    }

    // The outstanding letters run after the bundled ones, in a bundle of their own that
    // is sorted rather than bundled; the foreign letters run after those.
    mixed.AddRange(outstanding);
    // No mixed bundle is created when nothing is left over.
    if (mixed.Count > 0)
      runs.Add((MergeBundleKind.Mixed, string.Empty, mixed));
    // Countries are trimmed and upper-cased here, so differently cased spellings share one foreign
    // run.
    foreach (var country in foreign.GroupBy(r => (r.Text(this.Options.CountryField ?? "country") ?? string.Empty).Trim().ToUpperInvariant(), StringComparer.Ordinal))
      runs.Add((MergeBundleKind.Foreign, country.Key, country.ToList()));

    return this.Pack(runs, warnings);
  }

  // Splits the runs into bundles no larger than the service takes, then fills the trays
  // bundle by bundle: a bundle is never split across trays, so a new tray starts when
  // the next bundle would go over the capacity.
  private MergeBundlePlan Pack(List<(MergeBundleKind Kind, string Key, List<MergeRecord> Records)> groups, List<MergeWarning> warnings) {
    // A bundle never holds more than a tray, so the split size is the smaller of the two limits.
    // For example, with MaxBundleSize 50 and TrayCapacity 40, runs are split at 40. With neither
    // limit set, runs stay whole.
    var capacity = Math.Min(this.Options.MaxBundleSize ?? int.MaxValue, this.Options.TrayCapacity ?? int.MaxValue);
    var shapes = new List<(MergeBundleKind Kind, string Key, List<MergeRecord> Records)>();
    foreach (var group in groups) {
      for (var start = 0; start < group.Records.Count; start += capacity)
        shapes.Add((group.Kind, group.Key, group.Records.GetRange(start, Math.Min(capacity, group.Records.Count - start))));
      var minimum = group.Kind == MergeBundleKind.Postcode ? this.Options.MinPostcodeBundle
        : group.Kind == MergeBundleKind.Region ? this.Options.MinRegionBundle : 0;
      var remainder = group.Records.Count % capacity;
      // This warns only when a run was actually split and its last part falls short. For example,
      // 25 letters at capacity 10 with a minimum of 10 give parts of 10, 10 and 5. Mixed and
      // foreign runs have a minimum of 0, so they never warn.
      if (group.Records.Count > capacity && remainder > 0 && remainder < minimum) {
        warnings.Add(new MergeWarning(null, string.Create(CultureInfo.InvariantCulture, $"Splitting the {Kind(group.Kind)} bundle '{group.Key}' at {capacity} letters leaves a last part of {remainder}, below the minimum of {minimum}.")));
      }
    }

    var tray = new int[shapes.Count];
    var number = 0;
    var filled = 0;
    // Without a tray capacity, every tray stays 0 and the tray count stays 0, so no tray fields
    // are written.
    if (this.Options.TrayCapacity is { } trayCapacity) {
      for (var i = 0; i < shapes.Count; i++) {
        // The first bundle always opens tray 1. After that, a new tray opens only when the next
        // bundle would overfill the current one. Since no bundle exceeds the tray capacity, every
        // bundle fits an empty tray. For example, bundles of 60, 30 and 20 with capacity 100 go to
        // trays 1, 1 and 2.
        if (number == 0 || filled + shapes[i].Records.Count > trayCapacity) {
          number++;
          filled = 0;
        }
        tray[i] = number;
        filled += shapes[i].Records.Count;
      }
    }

    var bundles = new List<MergeBundle>(shapes.Count);
    var arranged = new List<MergeRecord>();
    var culture = CultureInfo.InvariantCulture;
    for (var i = 0; i < shapes.Count; i++) {
      // Bundles are numbered from 1 in the order their letters appear in the result.
      var bundle = new MergeBundle(i + 1, shapes[i].Kind, shapes[i].Key, tray[i], shapes[i].Records.Count);
      bundles.Add(bundle);
      var item = 0;
      foreach (var record in shapes[i].Records) {
        // bundleItem counts from 1 within the bundle. bundleCount is the number of bundles in the
        // whole plan.
        var placed = record.With("bundle", bundle.Number.ToString(culture))
          .With("bundleKind", bundle.KindName)
          .With("bundleKey", bundle.Key)
          .With("bundleSize", bundle.Records.ToString(culture))
          .With("bundleItem", (++item).ToString(culture))
          .With("bundleCount", shapes.Count.ToString(culture));
        if (bundle.Tray > 0) {
          // By this point the tray loop has finished, so the tray count is the total number of
          // trays in the plan.
          placed = placed.With("tray", bundle.Tray.ToString(culture)).With("trayCount", number.ToString(culture));
        }
        arranged.Add(placed);
      }
    }

    return new MergeBundlePlan(arranged, bundles, warnings);
  }

  /// <summary>
  /// Only postcode and region runs can reach the split warning, so no other kind is named here.
  /// </summary>
  private static string Kind(MergeBundleKind kind) => kind == MergeBundleKind.Postcode ? "postcode" : "region";

  private static readonly string[] BundleFields = ["bundle", "bundleKind", "bundleKey", "bundleSize", "bundleItem", "bundleCount", "tray", "trayCount"];

  // The bundling writes over the bundle fields of every letter it is given, so a
  // field of one of those names already in the data goes, and the caller is told it.
  private static void WarnOverwritten(List<MergeRecord> records, List<MergeWarning> warnings) {
    var present = BundleFields.Where(f => records.Any(r => r.ContainsKey(f))).ToList();
    if (present.Count > 0) {
      warnings.Add(new MergeWarning(null, "The data has the field(s) " + string.Join(", ", present) + "; the bundling writes over them."));
    }
  }
}
