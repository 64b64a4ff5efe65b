namespace Garrarix.Pdf.Decoding;

/// <summary>
/// Whether <see cref="InflateStream"/> may retry damaged data under the other framing on this
/// thread.
/// </summary>
internal static class FlateRetries
{
    [ThreadStatic]
    private static bool _suppressed;

    /// <summary>Whether retries are turned off on this thread.</summary>
    public static bool Suppressed
    {
        get => _suppressed;
        set => _suppressed = value;
    }
}
