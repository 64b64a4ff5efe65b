using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// A preview entitlement the compiled build is cleared to use.
/// </summary>
/// <remarks>
/// <para>
/// An entry names the kind of identifier and its value, so each licence covers exactly the entitlement or series it
/// was issued for instead of sharing one identifier with every other prerelease.
/// </para>
/// <para>
/// The identifier's own rules live on <see cref="ReleaseInfo.IsPreviewName"/>. They keep an identifier in the
/// filename-safe alphabet, so it takes no escaping wherever it travels.
/// </para>
/// </remarks>
internal sealed record PreviewEntitlement(string Kind, string Value)
{
    /// <summary>The identifier names a single preview entitlement, such as <c>1.0.0-beta.2.license.9231</c>.</summary>
    public const string EntitlementKind = "entitlement";

    /// <summary>The identifier names a series of entitlements, such as <c>1.0.0-beta.2</c>.</summary>
    public const string SeriesKind = "series";

    /// <summary>
    /// The most entitlements one licence names.
    /// </summary>
    public const int MaxPerLicense = 16;

    /// <summary>Whether a release is cleared by any of the build's entitlements.</summary>
    /// <remarks>
    /// The comparison is exact and ordinal. An identifier is matched whole, never by prefix, so one prerelease's
    /// preview clears nothing for another release with a similar number.
    /// </remarks>
    public static bool Matches(IReadOnlyList<PreviewEntitlement> entitlements, ReleaseInfo release)
    {
        foreach (PreviewEntitlement entitlement in entitlements)
        {
            // A kind other than entitlement or series yields no identifier, so such an entry
            // clears nothing. A release lacking the identifier an entry's kind names is not
            // matched by that entry either.
            string? identifier =
                entitlement.Kind == EntitlementKind ? release.PreviewEntitlement :
                entitlement.Kind == SeriesKind ? release.PreviewSeries : null;
            if (identifier is not null && string.Equals(identifier, entitlement.Value, StringComparison.Ordinal))
            {
                return true;
            }
        }
        // An empty list, or one in which no entry matches, clears no release.
        return false;
    }

    /// <summary>Names the entitlements, for display.</summary>
    public static string Describe(IReadOnlyList<PreviewEntitlement> entitlements)
    {
        // Entries of an unknown kind are still listed, with the raw kind shown before the value.
        var parts = entitlements
            .Select(entry => entry.Kind switch
            {
                EntitlementKind => "the preview entitlement " + entry.Value,
                SeriesKind => "the preview series " + entry.Value,
                _ => "the preview entry " + entry.Kind + " " + entry.Value,
            })
            .ToList();
        // Two entries read "a and b" and three read "a, b and c". An empty list yields "no
        // prerelease".
        return parts.Count switch
        {
            0 => "no prerelease",
            1 => parts[0],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
        };
    }
}
