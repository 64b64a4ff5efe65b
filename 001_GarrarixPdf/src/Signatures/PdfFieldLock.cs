namespace Garrarix.Pdf.Signatures;

/// <summary>Which of a document's fields a signature covers — and so which it freezes.</summary>
/// <remarks>
/// <para>Changing a field's value, flags or options changes the document a signature on it
/// covers. Which fields a signature fixes is recorded as a <c>FieldMDP</c> transform on it:
/// the covered fields and their state are fixed, every other field is free.</para>
/// </remarks>
public sealed record PdfFieldLock
{
    /// <summary>Every field as it is now.</summary>
    public static PdfFieldLock All { get; } = new() { Action = PdfFieldLockAction.All };

    /// <summary>The named fields and the fields beneath them.</summary>
    /// <param name="fields">The fields, by their full, dot-separated names.</param>
    public static PdfFieldLock Include(params string[] fields) =>
        new() { Action = PdfFieldLockAction.Include, Fields = Names(fields) };

    /// <summary>Every field but the named fields and the fields beneath them.</summary>
    /// <param name="fields">The fields, by their full, dot-separated names.</param>
    public static PdfFieldLock Exclude(params string[] fields) =>
        new() { Action = PdfFieldLockAction.Exclude, Fields = Names(fields) };

    /// <summary>Gets what this lock covers.</summary>
    public PdfFieldLockAction Action { get; init; } = PdfFieldLockAction.All;

    /// <summary>
    /// Gets the fields <see cref="PdfFieldLockAction.Include"/> and
    /// <see cref="PdfFieldLockAction.Exclude"/> are about — full names, their children included.
    /// </summary>
    public IReadOnlyList<string> Fields { get; init; } = [];

    /// <summary>Reports whether a field, by its full name, falls under this lock.</summary>
    /// <param name="fullName">The field's full name.</param>
    public bool Covers(string fullName)
    {
        ArgumentNullException.ThrowIfNull(fullName);
        // A listed name covers itself and the names below it. With "sig" listed, "sig" and "sig.a"
        // fall under the lock but "signer" does not, because the character after the prefix must
        // be a dot.
        return Action switch
        {
            PdfFieldLockAction.All => true,
            PdfFieldLockAction.Include => Listed(fullName),
            _ => !Listed(fullName),
        };
    }

    /// <inheritdoc />
    public bool Equals(PdfFieldLock? other) =>
        other is not null && Action == other.Action
        && Fields.SequenceEqual(other.Fields, StringComparer.Ordinal);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Action and every name go into the hash, with the same ordinal comparison and the same
        // order that Equals uses. Include("a", "b") and Include("b", "a") are therefore unequal.
        hash.Add(Action);
        foreach (string field in Fields)
        {
            hash.Add(field, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }

    /// <summary>Reports whether a name is listed, itself or beneath a listed name.</summary>
    private bool Listed(string fullName) =>
        Fields.Any(listed => fullName.Equals(listed, StringComparison.Ordinal)
                             || (fullName.Length > listed.Length
                                 && fullName[listed.Length] == '.'
                                 && fullName.StartsWith(listed, StringComparison.Ordinal)));

    /// <summary>Checks and copies a set of names.</summary>
    private static string[] Names(string[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // An empty list is refused: Include of nothing would lock nothing, and Exclude of nothing
        // would equal All.
        if (fields.Length == 0)
        {
            throw new ArgumentException("Name at least one field.", nameof(fields));
        }

        foreach (string name in fields)
        {
            ArgumentException.ThrowIfNullOrEmpty(name, nameof(fields));
        }

        // A copy, so a caller who changes its array afterwards does not change the lock.
        return [.. fields];
    }
}
