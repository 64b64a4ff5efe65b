using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// One release of an e-invoice ruleset family: its identity, the dates it was published and put
/// into force, what it builds on, and what it changes: removed rules, added rules, changed rules,
/// severity overrides and code-list revisions.<br /><br />
/// A rule matches a pattern by exact id, or by prefix when the pattern ends with <c>*</c>, so a
/// whole section is covered by one entry rather than once per rule.
/// </summary>
public sealed record EInvoiceRulePack
{
    /// <summary>Machine identity of the release.</summary>
    public required string Id { get; init; }

    /// <summary>The specification family this release belongs to.</summary>
    public required string Family { get; init; }

    /// <summary>The release number itself, as it appears. Verbatim, never reformatted.</summary>
    public required string Version { get; init; }

    /// <summary>The published name of the release.</summary>
    public required string Name { get; init; }

    /// <summary>The date the release was published.</summary>
    public required DateOnly Published { get; init; }

    /// <summary>
    /// The date the rules come <b>into force</b>. <see langword="null"/> means "as published".
    /// </summary>
    public DateOnly? Effective { get; init; }

    /// <summary>The date from which this release governs: <see cref="Effective"/> when set, otherwise <see cref="Published"/>.</summary>
    public DateOnly InForceFrom => Effective ?? Published;

    /// <summary>The release this one builds on, if any.</summary>
    public string? BasedOn { get; init; }

    /// <summary>Whether this release is flagged as a security fix.</summary>
    public bool SecurityFix { get; init; }

    /// <summary>What this release changes, in words.</summary>
    public required string ReleaseNote { get; init; }

    /// <summary>Where these facts come from.</summary>
    public string? Source { get; init; }

    /// <summary>The licence of the release's artefacts, if recorded.</summary>
    public string? Licence { get; init; }

    /// <summary>
    /// Code-list revisions: list identifier mapped to the data paths of the revision the release
    /// adopts.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> CodeLists { get; init; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// Severity overrides: check-code pattern mapped to the level the release treats it at.
    /// Absence for a code means the severity written in the ruleset stands.
    /// </summary>
    public IReadOnlyDictionary<string, EInvoiceSeverity> Severities { get; init; } = new Dictionary<string, EInvoiceSeverity>();

    /// <summary>Rules this release removes, by id or <c>PREFIX*</c>.</summary>
    public IReadOnlyList<string> RemovedRules { get; init; } = Array.Empty<string>();

    /// <summary>Rules this release adds, by id or <c>PREFIX*</c>.</summary>
    public IReadOnlyList<string> AddedRules { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Rules this release <b>changes</b>: kept, so not in <see cref="RemovedRules"/>, but their
    /// meaning differs.
    /// </summary>
    public IReadOnlyList<string> ChangedRules { get; init; } = Array.Empty<string>();

    /// <summary>Whether <paramref name="rule"/> is one this release adds.</summary>
    public bool Adds(string rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return Matches(AddedRules, rule);
    }

    /// <summary>Whether <paramref name="rule"/> is one this release changes.</summary>
    public bool Changes(string rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return Matches(ChangedRules, rule);
    }

    /// <summary>Whether <paramref name="rule"/> is one this release removes.</summary>
    public bool Removes(string rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return Matches(RemovedRules, rule);
    }

    /// <summary>
    /// The severity this release assigns to <paramref name="rule"/>, where it moves one.
    /// The longest matching pattern wins, so an exact id outranks a prefix that happens to cover it.
    /// </summary>
    public EInvoiceSeverity? SeverityOf(string rule)
    {
        // The helpers below do not check the rule for null themselves, so each public entry point
        // does.
        ArgumentNullException.ThrowIfNull(rule);
        EInvoiceSeverity? hit = null;
        // Starting below zero lets a zero-length match from "*" still be taken. A miss returns -1,
        // which never passes the strict test.
        var best = -1;
        foreach (var (pattern, severity) in Severities)
        {
            var length = PatternLength(pattern, rule);
            // The comparison is strict, so on equal scores the pattern enumerated first keeps its
            // severity.
            if (length > best) { hit = severity; best = length; }
        }
        // Null means no pattern matched, so the severity written in the ruleset stands.
        return hit;
    }

    /// <summary>One line for a log or an admin screen: <c>Id (Name, published yyyy-MM-dd)</c>.</summary>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Id} ({Name}, published {Published:yyyy-MM-dd})");

    internal static bool Matches(IReadOnlyList<string> patterns, string rule)
    {
        foreach (var pattern in patterns)
        {
            // The test is >= 0 rather than > 0, so a bare "*" counts as a match. An empty pattern
            // list yields false.
            if (PatternLength(pattern, rule) >= 0) { return true; }
        }
        return false;
    }

    /// <summary>The pattern's length when it matches: the stem's length for <c>PREFIX*</c>, the whole pattern for an exact id, otherwise <c>-1</c>.</summary>
    internal static int PatternLength(string pattern, string rule)
    {
        // A lone "*" has an empty stem, so it matches every rule and scores 0. Example: "BR-CO-*"
        // has stem "BR-CO-", matches "BR-CO-10" case-sensitively and scores 6.
        if (pattern.EndsWith('*'))
        {
            var stem = pattern.AsSpan(0, pattern.Length - 1);
            return rule.AsSpan().StartsWith(stem, StringComparison.Ordinal) ? stem.Length : -1;
        }
        // An exact match scores the rule's full length. A matching stem is a prefix of the rule,
        // so it can never score more. "BR-01*" and "BR-01" tie at 5.
        return string.Equals(pattern, rule, StringComparison.Ordinal) ? pattern.Length : -1;
    }
}
