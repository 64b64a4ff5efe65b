namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Reads the identity of the running Apple application straight from the operating system.
/// </summary>
internal sealed class AppleAppIdentitySource : IAppIdentitySource
{
    private readonly Func<AppleSignature?> _read;

    /// <summary>
    /// The default reader returns a signature only on macOS and Mac Catalyst.
    /// </summary>
    public AppleAppIdentitySource() : this(ReadProcess)
    {
    }

    /// <summary>
    /// Lets tests supply the signature instead of reading the process.
    /// </summary>
    internal AppleAppIdentitySource(Func<AppleSignature?> read) => _read = read;

    public IReadOnlyList<AppIdentity> Read()
    {
        var signature = _read();
        // There is at most one identity, and a missing or refused signature gives none.
        return signature is not null && Compose(signature.TeamId, signature.Identifier) is { } value
            ? new[] { new AppIdentity(AppIdentityKinds.AppleApp, value) }
            : Array.Empty<AppIdentity>();
    }

    /// <summary>
    /// Builds the identity from the team identifier and the bundle identifier, or refuses when
    /// either is missing or malformed or the result is too long.
    /// </summary>
    internal static string? Compose(string? teamId, string? identifier)
    {
        // Refuses team identifiers longer than 32 characters and bundle identifiers containing any
        // whitespace.
        if (string.IsNullOrEmpty(teamId) || string.IsNullOrEmpty(identifier) ||
            teamId.Length > 32 || !IsTeamId(teamId) || identifier.Any(char.IsWhiteSpace))
            return null;

        // For example, team ABC123 and identifier a.b give "ABC123.a.b".
        string value = teamId + "." + identifier;
        // Capped at the same 1024 characters as an identity value a license carries.
        return value.Length <= AppIdentities.MaxValueLength ? value : null;
    }

    /// <summary>
    /// Reports whether a value has the shape of an Apple team identifier: ASCII upper-case letters
    /// and digits only.
    /// </summary>
    private static bool IsTeamId(string teamId)
    {
        foreach (char character in teamId)
        {
            // Explicit ranges, because char.IsUpper and char.IsDigit also accept non-ASCII
            // characters.
            bool isLetter = character is >= 'A' and <= 'Z';
            bool isDigit = character is >= '0' and <= '9';
            if (!isLetter && !isDigit)
                return false;
        }
        return true;
    }

    private static AppleSignature? ReadProcess() =>
        !OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst()
            ? null
            : AppleAppIdentity.ReadSelf();
}
