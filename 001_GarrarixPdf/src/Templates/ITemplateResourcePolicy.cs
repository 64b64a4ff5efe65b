using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A resolver that says which resource references it serves, so a reference it refuses is reported with the reason
/// instead of being asked for.
/// </summary>
public interface ITemplateResourcePolicy
{
    /// <summary>True when <paramref name="uri"/> may be read; otherwise <paramref name="reason"/> says why not.</summary>
    bool IsAllowed(string uri, [NotNullWhen(false)] out string? reason);
}
