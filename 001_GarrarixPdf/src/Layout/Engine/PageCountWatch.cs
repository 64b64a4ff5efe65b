namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Whether a pass read a page number of the pages the document holds in all.
/// A read of a number whose value is not yet known draws the wrong count and says
/// so; when a pass read none, it returned exactly what it would have
/// returned with every count known, and is not repeated.
/// </summary>
internal static class PageCountWatch
{
    /// <summary>
    /// Per-thread, so passes on different threads keep separate flags.
    /// </summary>
    [ThreadStatic]
    private static bool _active;

    [ThreadStatic]
    private static bool _read;

    public static bool Read => _read;

    /// <summary>Record a read of a count that may not yet be known.</summary>
    public static void Note()
    {
        // A read outside a started scope is not counted.
        if (_active)
        {
            _read = true;
        }
    }

    /// <summary>Start watching one pass; disposing the scope stops watching.</summary>
    public static Scope Start()
    {
        _active = true;
        _read = false;
        return default;
    }

    public readonly struct Scope : IDisposable
    {
        /// <summary>
        /// Watching stops here, but the flag stays, so Read can still be checked after the scope
        /// ends.
        /// </summary>
        public void Dispose() => _active = false;
    }
}
