using Garrarix.Pdf.Decoding;

namespace Garrarix.Pdf.Parsing;

/// <summary>
/// What the parser needs around it: how loudly it complains and by what limits it refuses.
/// </summary>
internal sealed class ParseContext
{
    private readonly List<PdfDiagnostic> _diagnostics = [];
    private readonly Lock _lock = new();
    private int _reportCount;
    private int _filterDamageCount;
    /// <summary>Most recent <see cref="PdfErrorCode.InvalidFilterData"/> report, if any,
    /// for attribution by consumers.</summary>
    private PdfDiagnostic? _lastFilterDamage;

    public ParseContext(ParseMode mode, PdfLimits limits, PdfStreamDecoder decoder)
    {
        Mode = mode;
        Limits = limits;
        Decoder = decoder;
        // The decoder is tied to this context, so its own reports land here too.
        decoder.Attach(this);
    }

    /// <summary>The mode objects are parsed in.</summary>
    public ParseMode Mode { get; }

    /// <summary>The limits parsing and decoding run under.</summary>
    public PdfLimits Limits { get; }

    /// <summary>
    /// The decoder streams parsed under this context decode through; it is attached to this
    /// context.
    /// </summary>
    public PdfStreamDecoder Decoder { get; }

    /// <summary>Whether errors may be repaired rather than thrown.</summary>
    public bool IsLenient => Mode == ParseMode.Lenient;

    /// <summary>Everything reported so far. A snapshot; later reports do not change it.</summary>
    public IReadOnlyList<PdfDiagnostic> Diagnostics
    {
        // Copying under the lock makes this a snapshot that later reports cannot change.
        get { lock (_lock) return [.. _diagnostics]; }
    }

    /// <summary>The number of reports so far; reports past the bounded list and those held by
    /// open speculation scopes on this thread included.</summary>
    public int ReportCount => Volatile.Read(in _reportCount) + Speculation.HeldFor(this);

    /// <summary>The number of <see cref="PdfErrorCode.InvalidFilterData"/> reports so far.
    /// As monotonic as <see cref="ReportCount"/>, for the same reason: diff against a prior
    /// read to attribute damage reported inside a filter trial.</summary>
    public int FilterDamageCount => Volatile.Read(in _filterDamageCount) + Speculation.FilterDamageHeldFor(this, out _);

    /// <summary>The most recent filter-damage report (see <see cref="FilterDamageCount"/>).</summary>
    public PdfDiagnostic? LastFilterDamage
    {
        get
        {
            Speculation.FilterDamageHeldFor(this, out var held);
            if (held is not null)
                return held;
            lock (_lock) return _lastFilterDamage;
        }
    }

    /// <summary>A context for stand-alone use, with built-in filters.</summary>
    public static ParseContext CreateDefault(PdfLimits? limits = null, ParseMode mode = ParseMode.Lenient)
    {
        limits ??= PdfLimits.Default;
        return new ParseContext(mode, limits, new PdfStreamDecoder(limits, []));
    }

    /// <summary>
    /// Reports a problem and repairs it. In strict mode the same condition throws instead.
    /// </summary>
    public void Repair(PdfErrorCode code, string message, long offset)
    {
        // Strict mode throws before anything is recorded.
        if (!IsLenient)
            throw new PdfParseException(message, code, offset);
        Report(code, message, offset);
    }

    /// <summary>
    /// Opens a region, on this thread, in which reports are held rather than recorded until
    /// they are committed or settled; disposing the scope drops the rest. A speculative search
    /// can so try candidates without filling the bounded list with damage no consumer caused.
    /// In strict mode repairs still throw at once.
    /// </summary>
    public Speculation Speculate() => new(this);

    /// <summary>
    /// Records a report: into the innermost open <see cref="Speculation"/> scope on this
    /// thread when it belongs to this context, else into the document's diagnostics.
    /// </summary>
    public void Report(PdfErrorCode code, string message, long offset)
    {
        var scope = Speculation.Current;
        // A scope opened for another context does not capture this one's reports.
        if (scope is not null && scope.Context == this)
            scope.Add(new PdfDiagnostic(code, message, offset));
        else
            Record(new PdfDiagnostic(code, message, offset));
    }

    private void Record(PdfDiagnostic diagnostic)
    {
        lock (_lock)
        {
            _reportCount++;
            if (diagnostic.Code == PdfErrorCode.InvalidFilterData)
            {
                _filterDamageCount++;
                _lastFilterDamage = diagnostic;
            }
            // The list stops at 10,000 entries, but the counters keep counting, so ReportCount can
            // exceed Diagnostics.Count.
            if (_diagnostics.Count < 10_000)
                _diagnostics.Add(diagnostic);
        }
    }

    internal sealed class Speculation : IDisposable
    {
        /// <summary>
        /// Each thread has its own chain of scopes, so one thread's speculation never holds another
        /// thread's reports.
        /// </summary>
        [ThreadStatic]
        private static Speculation? _current;
        private readonly Speculation? _outer;
        private List<PdfDiagnostic>? _held;
        private List<PdfDiagnostic>? _settled;

        public Speculation(ParseContext context)
        {
            Context = context;
            _outer = _current;
            _current = this;
        }

        /// <summary>The innermost open speculation on this thread, if any.</summary>
        public static Speculation? Current => _current;

        /// <summary>The reports, held or settled, that the open speculation scopes on this
        /// thread keep for <paramref name="context"/>; they are part of
        /// <see cref="ReportCount"/>.</summary>
        public static int HeldFor(ParseContext context)
        {
            var count = 0;
            for (var scope = _current; scope is not null; scope = scope._outer)
                if (scope.Context == context)
                    count += (scope._held?.Count ?? 0) + (scope._settled?.Count ?? 0);
            return count;
        }

        /// <summary>The <see cref="PdfErrorCode.InvalidFilterData"/> reports, held or settled, that the
        /// open speculation scopes on this thread keep for <paramref name="context"/>, and the
        /// latest of them.</summary>
        public static int FilterDamageHeldFor(ParseContext context, out PdfDiagnostic? latest)
        {
            var count = 0;
            latest = null;
            for (var scope = _current; scope is not null; scope = scope._outer)
            {
                if (scope.Context != context)
                    continue;
                foreach (var reports in (ReadOnlySpan<List<PdfDiagnostic>?>)[scope._held, scope._settled])
                    for (var i = (reports?.Count ?? 0) - 1; i >= 0; i--)
                        if (reports![i].Code == PdfErrorCode.InvalidFilterData)
                        {
                            count++;
                            latest ??= reports[i];
                        }
            }
            return count;
        }

        /// <summary>The context whose reports this scope holds.</summary>
        public ParseContext Context { get; }

        /// <summary>Whether anything is held in this scope.</summary>
        public bool HasReports => _held is { Count: > 0 };

        public void Add(PdfDiagnostic diagnostic) => (_held ??= []).Add(diagnostic);

        /// <summary>
        /// Forwards the held reports outward: into the enclosing scope when it speaks to the
        /// same context, else into the document's diagnostics.
        /// </summary>
        public void Commit()
        {
            if (_held is null)
                return;
            foreach (var diagnostic in _held)
            {
                if (_outer is not null && _outer.Context == Context)
                    _outer.Add(diagnostic);
                else
                    Context.Record(diagnostic);
            }
            // Clearing the list stops a second Commit from forwarding the same reports twice.
            _held = null;
        }

        /// <summary>
        /// Keeps the held reports past the scope: when it is disposed they are forwarded
        /// outward like committed ones, though not before.
        /// </summary>
        public void Settle()
        {
            if (_held is not null)
                (_settled ??= []).AddRange(_held);
            _held = null;
        }

        public void Dispose()
        {
            // Reports still held here, neither committed nor settled, are dropped with the scope.
            // Scopes must be disposed innermost first on the thread that opened them, because this
            // restores the previous innermost scope without checking.
            _current = _outer;
            if (_settled is null)
                return;
            // Settled reports were held, not spoken: they must forward like held ones
            // rather than as if this scope never ran.
            if (_outer is not null && _outer.Context == Context)
                (_outer._settled ??= []).AddRange(_settled);
            else
                foreach (var diagnostic in _settled)
                    Context.Record(diagnostic);
            _settled = null;
        }
    }
}
