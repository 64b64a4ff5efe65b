namespace Garrarix.Pdf.Tools;

/// <summary>
/// The whole-pass bytes a report's backdrop captures may take at once: each capture reserves
/// its own size before allocating, the reservation is returned when its page is done, and a
/// capture the pass cannot afford is refused rather than allocated past the ceiling.
/// </summary>
internal sealed class TransparencyBudget(long bytes)
{
    /// <summary>The bytes a reservation can still take before the pass runs out.</summary>
    public long Remaining { get; private set; } = bytes;

    public bool TryTake(long amount)
    {
        // A request equal to what remains still succeeds and leaves zero. A refusal changes
        // nothing.
        if (amount > Remaining)
            return false;

        Remaining -= amount;
        return true;
    }

    /// <summary>
    /// Adds back whatever it is given, so callers return exactly what a successful TryTake
    /// reserved.
    /// </summary>
    public void Give(long amount)
        => Remaining += amount;
}
