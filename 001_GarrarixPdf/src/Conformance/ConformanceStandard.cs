namespace Garrarix.Pdf.Conformance;

/// <summary>
/// A PDF conformance standard.
/// </summary>
/// <remarks>
/// A standard is one method, <c>Check(ValidationRun)</c>, that runs its rules against
/// the file under check.
/// </remarks>
public abstract class ConformanceStandard
{
    /// <summary>The name the standard is reported under.</summary>
    public abstract string Name { get; }

    /// <summary>Runs the standard's rules against the file under check.</summary>
    internal abstract void Check(ValidationRun run);

    /// <summary>
    /// Being private protected, only types in this assembly can derive a standard.
    /// </summary>
    private protected ConformanceStandard()
    {
    }

    /// <inheritdoc />
    public override string ToString() => Name;

    /// <summary>The standards this one includes; none unless overridden.</summary>
    internal virtual IReadOnlyList<ConformanceStandard> Includes => [];
}
