using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Serves the <c>scheme://path</c> URIs a template names (its stylesheets' <c>@font-face</c>, later its pictures) out of
/// mapped sources. Nothing the template says reaches a caller's storage by itself: a URI that is malformed, whose scheme is
/// not mapped or whose path an <see cref="Allow"/> pattern does not name is refused before that — <see
/// cref="ITemplateResourcePolicy"/>.
/// </summary>
public sealed class SchemeTemplateResolver : ITemplateResolver, ITemplateResourcePolicy
{
    private readonly ITemplateResolver? _templates;
    private readonly Dictionary<string, TemplateResourceSource> _sources = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _allowed = [];

    /// <param name="templates">The resolver that serves the templates themselves, which this one delegates to; none
    /// names every one of them <c>missing</c>.</param>
    public SchemeTemplateResolver(ITemplateResolver? templates = null)
    {
        _templates = templates;
    }

    /// <summary>The scheme each mapped source serves, case-insensitive, any order.</summary>
    public IReadOnlyCollection<string> Schemes => _sources.Keys;

    /// <summary>The path patterns a URI must match; none allows every path of a mapped scheme.</summary>
    public IReadOnlyList<string> AllowPatterns => _allowed;

    /// <summary>
    /// Serves the URIs of one <paramref name="scheme"/> out of the <paramref name="source"/>, which receives the part of the
    /// URI after the scheme, checked to be a plain relative path, with the same slashes a URI has.
    /// </summary>
    /// <exception cref="ArgumentException">The scheme is not one or is mapped twice.</exception>
    public SchemeTemplateResolver Map(string scheme, TemplateResourceSource source)
    {
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        ArgumentNullException.ThrowIfNull(source);

        if (!char.IsAsciiLetter(scheme[0]) || scheme.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.')))
        {
            throw new ArgumentException($"'{scheme}' is not a URI scheme; use letters, digits, '+', '-' and '.', starting with a letter.", nameof(scheme));
        }

        // Keys compare case-insensitively, so mapping "Tenant" after "tenant" counts as mapping it
        // twice.
        if (!_sources.TryAdd(scheme, source))
        {
            throw new ArgumentException($"The scheme '{scheme}' is mapped already.", nameof(scheme));
        }

        return this;
    }

    /// <summary>
    /// Serves the URIs of one <paramref name="scheme"/> out of the <paramref name="resolver"/>, handing it the whole URI back.
    /// </summary>
    public SchemeTemplateResolver Map(string scheme, ITemplateResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);

        // The inner resolver gets the scheme as spelled in this call, not as the URI spelled it,
        // because the lookup ignores case.
        return Map(scheme, (path, ct) => resolver.GetResourceAsync(scheme + "://" + path, ct));
    }

    /// <summary>
    /// Allows the URIs that match a glob: <c>*</c> takes one segment at most, <c>**</c> any number of them. The pattern needs
    /// a scheme to match — there is no scheme-relative form.
    /// </summary>
    /// <exception cref="ArgumentException">The pattern names no scheme.</exception>
    public SchemeTemplateResolver Allow(string pattern)
    {
        ArgumentException.ThrowIfNullOrEmpty(pattern);

        if (!pattern.Contains("://", StringComparison.Ordinal))
        {
            throw new ArgumentException($"The pattern '{pattern}' needs a scheme, such as tenant://logos/*.", nameof(pattern));
        }

        _allowed.Add(pattern);

        return this;
    }

    /// <summary>
    /// Checks a URI before it is read: its scheme must be mapped, its path a plain relative one and, when there are allow
    /// patterns, one of them must match it.
    /// </summary>
    public bool IsAllowed(string uri, [NotNullWhen(false)] out string? reason)
    {
        ArgumentNullException.ThrowIfNull(uri);

        var separator = uri.IndexOf("://", StringComparison.Ordinal);
        // A separator at 0, an empty scheme, is treated the same as no separator at all.
        var scheme = separator <= 0 ? string.Empty : uri[..separator];
        var path = separator <= 0 ? uri : uri[(separator + 3)..];

        if (separator <= 0)
        {
            reason = $"'{uri}' has no scheme; resources are addressed as scheme://path with one of the mapped schemes ({Known()}).";
        }

        else if (!_sources.ContainsKey(scheme))
        {
            reason = $"the scheme '{scheme}' is not mapped; the mapped schemes are {Known()}.";
        }

        else if (path.Length == 0 || path[0] is '/' or '\\' || path.AsSpan().IndexOfAny('\\', '%', ':') >= 0 || path.Any(char.IsControl) || path.Split('/').Any(segment => segment is ".." or "." or ""))
        {
            // The path reaches the source as written, so '%' is refused to keep the checked path
            // the same as the served one. Splitting on '/' also catches a trailing slash and '//'
            // as empty segments.
            reason = $"the path '{path}' is not a plain relative path; '..', '.', empty segments, a leading '/', '\\', '%', ':' and control characters are not allowed.";
        }

        else if (_allowed.Count > 0 && !_allowed.Any(pattern => Matches(pattern, uri)))
        {
            // Patterns are matched against the whole URI, scheme included, and any one of them is
            // enough.
            reason = $"'{uri}' matches none of the allow patterns ({string.Join(", ", _allowed)}).";
        }

        else
        {
            reason = null;

            return true;
        }

        return false;
    }

    /// <summary>Hands template lookups to the resolver given at construction; without one, names every one of them <c>missing</c>.</summary>
    public ValueTask<string?> GetTemplateAsync(string name, string? version, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(name);

        return _templates?.GetTemplateAsync(name, version, cancellationToken) ?? new ValueTask<string?>((string?)null);
    }

    /// <summary>Reads the URI out of the source its scheme is mapped to, or nothing when its path is not allowed.</summary>
    public ValueTask<ReadOnlyMemory<byte>?> GetResourceAsync(string uri, CancellationToken cancellationToken)
    {
        // The check runs again here, so a read the policy was not asked about is still refused,
        // with null rather than an exception.
        if (!IsAllowed(uri, out _))
        {
            return new ValueTask<ReadOnlyMemory<byte>?>((ReadOnlyMemory<byte>?)null);
        }

        var separator = uri.IndexOf("://", StringComparison.Ordinal);

        // IsAllowed passed, so the separator lies past index 0 and the scheme is a mapped key.
        return _sources[uri[..separator]](uri[(separator + 3)..], cancellationToken);
    }

    /// <summary>
    /// Sorted so that the message does not depend on the dictionary's order.
    /// </summary>
    private string Known() => _sources.Count == 0 ? "none" : string.Join(", ", _sources.Keys.Order(StringComparer.Ordinal));

    // A segment-by-segment glob: `*` any run of one segment's characters, `**` runs of whole segments, anything else itself;
    // the schemes of pattern and URI compare case-insensitively.
    internal static bool Matches(string pattern, string uri)
    {
        var separator = pattern.IndexOf("://", StringComparison.Ordinal);
        var other = uri.IndexOf("://", StringComparison.Ordinal);

        // A separator at 0 would leave an empty scheme, so such a pattern or URI matches nothing.
        return separator > 0 && other > 0 && string.Equals(pattern[..separator], uri[..other], StringComparison.OrdinalIgnoreCase) && Glob(pattern.AsSpan(separator + 3), uri.AsSpan(other + 3));
    }

    private static bool Glob(ReadOnlySpan<char> pattern, ReadOnlySpan<char> text)
    {
        // Filled from the end: table[p][m] says whether pattern[p..] matches text[m..], and each
        // row is built from rows already filled to its right.
        var cols = pattern.Length;
        var rows = text.Length;

        bool[][] table = new bool[cols + 1][];
        table[cols] = new bool[rows + 1];
        // Only an exhausted pattern matches an exhausted text; the rest of this last row stays
        // false.
        table[cols][rows] = true;

        for (int p = cols - 1; p >= 0; p--)
        {
            bool[] value = new bool[rows + 1];

            if (pattern[p] == '*')
            {
                var star = p + 1 < cols && pattern[p + 1] == '*';
                var skip = table[star ? p + 2 : p + 1];

                for (int m = rows; m >= 0; m--)
                {
                    // Either the star matches nothing here, or it takes text[m] and stays at p; a
                    // lone `*` never takes a '/'.
                    value[m] = skip[m] || (m < rows && (star || text[m] != '/') && value[m + 1]);
                }
            }

            else
            {
                var skip = table[p + 1];

                // value[rows] stays false because a literal left over cannot match an empty text.
                // Literals compare ordinally, so paths are case-sensitive.
                for (int m = rows - 1; m >= 0; m--)
                {
                    value[m] = text[m] == pattern[p] && skip[m + 1];
                }
            }

            table[p] = value;
        }

        return table[0][0];
    }
}
