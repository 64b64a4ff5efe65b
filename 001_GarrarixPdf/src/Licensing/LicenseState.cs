namespace Garrarix.Pdf.Licensing;

/// <summary>
/// A verified licence as the checks read it: the feature bits it enables and what it says about itself.
/// </summary>
/// <param name="Bits">Bit n set enables the feature whose value is n.</param>
/// <param name="Info">What the licence says, and why it is refused when it is.</param>
/// <param name="TrialEnd">When a trial ends; null for every other licence.</param>
internal sealed record LicenseState(ulong Bits, LicenseInfo Info, DateTimeOffset? TrialEnd)
{
    /// <summary>When a trial that has not started yet starts; null otherwise.</summary>
    public DateTimeOffset? TrialStart { get; init; }

    /// <summary>The state a trial that has not started yet takes once it starts.</summary>
    public LicenseState? Started { get; init; }

    /// <summary>Whether the clock can change what this state enables.</summary>
    public bool IsTimed => TrialEnd is not null || TrialStart is not null;
}
