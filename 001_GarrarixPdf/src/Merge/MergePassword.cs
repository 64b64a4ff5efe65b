using System.Globalization;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Merge;

/// <summary>
///   The password protection of every file the merge <b>writes</b>: AES-256,
///   with passwords that may contain <c>{field}</c> placeholders and thus differ
///   per record. Combined output is one file and takes one password, so it
///   accepts neither placeholders nor a <c>Resolve</c> callback.
/// </summary>
public sealed record MergePassword
{
    /// <summary>The user password (opens the file); may contain <c>{field}</c>. Null: none.</summary>
    public string? User { get; init; }

    /// <summary>The owner password (unlocks permissions); may contain <c>{field}</c>.</summary>
    public string? Owner { get; init; }

    /// <summary>
    ///   Computes both passwords per record instead of putting them in the
    ///   pattern; returning null fails the record.
    /// </summary>
    public Func<MergeRecord, MergeCredentials>? Resolve { get; init; }

    /// <summary>What the reader may do; the default grants everything.</summary>
    public PdfPermissions Permissions { get; init; } = PdfPermissions.All;

    /// <summary>Whether the document metadata is encrypted as well; the default: yes.</summary>
    public bool EncryptMetadata { get; init; } = true;

    /// <summary>
    ///   Field-based passwords: <c>MergePassword.FromFields("email", "customerId")</c>.
    ///   A field without value fails the record rather than ending up passwordless.
    /// </summary>
    public static MergePassword FromFields(string userField, string? ownerField = null,
        PdfPermissions permissions = PdfPermissions.All) => new()
    {
        User = Reference(userField, nameof(userField)),
        Owner = ownerField is null ? null : Reference(ownerField, nameof(ownerField)),
        Permissions = permissions,
    };

    /// <summary>What the protection does; never a password.</summary>
    public override string ToString() => $"Per-record AES-256 passwords ({(Resolve is not null ? "computed" : "from patterns")}, {Permissions})";

    /// <summary>
    ///   The <c>{field}</c> the passwords read — in their order. Empty with a
    ///   <c>Resolve</c> callback, which may read any field it likes.
    /// </summary>
    internal IEnumerable<string> Fields() =>
        Resolve is not null ? [] : MergeText.Fields(User ?? string.Empty).Concat(MergeText.Fields(Owner ?? string.Empty));

    /// <summary>Whether the passwords change per record.</summary>
    internal bool IsPerRecord => Resolve is not null || HasPlaceholder(User) || HasPlaceholder(Owner);

    /// <summary>What is wrong with the pattern as a whole; null when it is workable.</summary>
    internal string? Problem(bool combined)
    {
        // Any bit outside All is rejected, so a PdfPermissions cast from an integer with stray
        // bits fails here, before any file is written.
        if ((Permissions & ~PdfPermissions.All) != 0)
            return $"MergePassword.Permissions holds unknown flags: {Permissions}.";
        // One file cannot hold a password per record, so placeholders or Resolve are refused up
        // front instead of letting the first record's password stand for everyone.
        if (combined && IsPerRecord)
            return "Combined output is one file and takes one password: give MergePassword.User and Owner "
                 + "without {field} placeholders and without Resolve, or write one file per record.";
        // With no callback and both patterns null or empty, there is nothing to encrypt with.
        if (Resolve is null && string.IsNullOrEmpty(User) && string.IsNullOrEmpty(Owner))
            return "MergePassword needs a User or Owner pattern, or a Resolve callback.";
        if (!IsPerRecord)
        {
            // Passwords without placeholders do not change; one check does for all records.
            var sample = new MergeRecord([], 0);
            // Without placeholders nothing record-specific is read, so an empty record numbered 0
            // and no culture give the text every record would get.
            var user = MergeText.Format(User ?? string.Empty, sample, null);
            var owner = MergeText.Format(Owner ?? string.Empty, sample, null);
            // A PDF with AES-256 has always an owner password; when it equals the
            // user password, opening the file is all it takes, and every
            // permission flag is void.
            if (user.Length > 0 && string.Equals(user, owner, StringComparison.Ordinal))
                return "MergePassword.Owner must differ from MergePassword.User, or the user password grants every permission.";
        }
        // Null only clears the pattern as a whole; per-record passwords are checked again in
        // Encryption.
        return null;
    }

    /// <summary>The cipher for one record.</summary>
    internal PdfEncryption Encryption(MergeRecord record, CultureInfo? culture)
    {
        // Either password may stay null; Aes256 receives null for an absent one, not an empty
        // string.
        string? user;
        string? owner;
        if (Resolve is not null)
        {
            // A null result and a result with both passwords empty both fail just this record with
            // MergePasswordException.
            var computed = Resolve(record)
                ?? throw new MergePasswordException("The password callback gave no password for this record.");
            user = computed.User;
            owner = computed.Owner;
            if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(owner))
                throw new MergePasswordException("The password callback gave an empty user and owner password for this record.");
        }
        else
        {
            // A null pattern stays null, so an absent password is not confused with an empty
            // formatted one.
            user = User is null ? null : MergeText.Format(User, record, culture);
            owner = Owner is null ? null : MergeText.Format(Owner, record, culture);
            // A field without value must not end up as an empty password — or worse,
            // several records sharing the empty one.
            if (HasPlaceholder(User) && string.IsNullOrEmpty(user))
                throw new MergePasswordException("The user password of this record is empty.");
            // Literal patterns are not checked here; Problem has already vetted them once for all
            // records.
            if (HasPlaceholder(Owner) && string.IsNullOrEmpty(owner))
                throw new MergePasswordException("The owner password of this record is empty.");
        }

        // Repeats the rule from Problem per record, because placeholders or Resolve can make the
        // two equal for some records only: User "{id}" and Owner "{zip}" clash where both read
        // "12345".
        if (!string.IsNullOrEmpty(user) && string.Equals(user, owner, StringComparison.Ordinal))
            throw new MergePasswordException("The owner password of this record equals its user password.");
        return PdfEncryption.Aes256(user, owner, Permissions, EncryptMetadata);
    }

    /// <summary>
    /// "{#}" counts as a placeholder on its own, beside the named fields, so a pattern with only
    /// "{#}" still makes the passwords per-record.
    /// </summary>
    private static bool HasPlaceholder(string? pattern) =>
        pattern is not null && (MergeText.Fields(pattern).Count > 0 || pattern.Contains("{#}", StringComparison.Ordinal));

    /// <summary>A field name as a <c>{field}</c> placeholder.</summary>
    internal static string Reference(string field, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(field, name);
        // A brace would break the placeholder: field "a}b" would give "{a}b}".
        if (field.AsSpan().IndexOfAny('{', '}') >= 0)
            throw new ArgumentException("The field name '" + field + "' must not contain a brace.", name);
        return "{" + field + "}";
    }
}

/// <summary>The passwords one record opens with.</summary>
/// <param name="User">The user password (opens the document).</param>
/// <param name="Owner">The owner password (changes permissions), or null.</param>
/// <remarks>Returned by <see cref="MergePassword.Resolve"/> for each record.</remarks>
public sealed record MergeCredentials(string? User, string? Owner = null)
{
    /// <summary>The two password values have no place in a debug report or a log line the merge writes.</summary>
    public override string ToString() =>
        $"MergeCredentials {{ User = {(string.IsNullOrEmpty(User) ? "(none)" : "***")}, Owner = {(string.IsNullOrEmpty(Owner) ? "(random)" : "***")} }}";
}

/// <summary>
/// Its messages describe the record's failure and never carry a password value.
/// </summary>
internal sealed class MergePasswordException(string message) : Exception(message);
