using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// typed slots a layout run carries while it works. A slot used to be a named field and that named
/// every feature in the engine, so a new capability meant touching the engine — and reaching it here
/// means a feature's own code, not the engine
internal sealed class DocumentExtensions
{
    /// <summary>
    /// Per thread: runs on separate threads never share a current run, and a new thread starts with
    /// none.
    /// </summary>
    [ThreadStatic] private static DocumentExtensions? _current;

    /// the run in progress on this thread, with a Scope guaranteed — the only place a layout runs sets
    /// it, so null only outside a layout
    internal static DocumentExtensions? Current => _current;

    /// makes this the current run on this thread until the scope ends, wherever the layout goes in
    /// between: a page is laid out more than once (a star row resolves on a second pass), and a layout
    /// left open makes the next one on the thread run against the last one's pages. Nested, so a layout
    /// begun inside one resumes the outer on its way out
    internal Scope Enter()
    {
        var previous = _current; _current = this;
        return new Scope(previous);
    }

    internal readonly struct Scope(DocumentExtensions? previous) : IDisposable
    {
        /// <summary>
        /// Restores whatever was current at Enter, so nested scopes must end in the reverse order
        /// they began.
        /// </summary>
        public void Dispose() => _current = previous;
    }

    private readonly Dictionary<Type, object> _values = new();

    /// <summary>
    /// Keyed by T as written, not the value's runtime type, so Get must ask for the same T; a later
    /// Set of that T replaces the earlier value.
    /// </summary>
    internal void Set<T>(T value) where T : class => _values[typeof(T)] = value;
    internal T? Get<T>() where T : class
        => _values.TryGetValue(typeof(T), out var v) ? (T)v : null;
}
