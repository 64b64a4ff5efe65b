using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// A count of decoded bytes shared by the work of one task (an analysis, an ink measure) across the files
/// and streams it decodes. While a budget is entered it is <see cref="Current"/>, and every stream the
/// decoder decodes on that flow counts against it instead of against its file's own count.
/// </summary>
internal sealed class DecodeBudget
{
    private static readonly AsyncLocal<DecodeBudget?> Ambient = new();

    private readonly long _limit;
    private long _used;

    /// <summary>A budget of <paramref name="limit"/> decoded bytes.</summary>
    public DecodeBudget(long limit) => _limit = limit;

    /// <summary>The budget entered on this flow, or <see langword="null"/>.</summary>
    public static DecodeBudget? Current => Ambient.Value;

    /// <summary>The bytes counted so far.</summary>
    public long Used => Interlocked.Read(ref _used);

    /// <summary>Enters a new budget of <paramref name="limit"/> bytes until the scope is disposed.</summary>
    public static Scope Open(long limit) => new DecodeBudget(limit).Enter();

    /// <summary>Makes this budget <see cref="Current"/> until the scope is disposed.</summary>
    public Scope Enter()
    {
        var previous = Ambient.Value;
        Ambient.Value = this;
        return new Scope(previous);
    }

    /// <summary>Counts <paramref name="bytes"/> decoded bytes of the stream at <paramref name="sourceOffset"/>;
    /// throws once the budget is spent.</summary>
    /// <exception cref="PdfLimitExceededException">The budget is spent.</exception>
    public void Account(long bytes, long sourceOffset)
    {
        if (Interlocked.Add(ref _used, bytes) > _limit)
            throw new PdfLimitExceededException(
                $"Decoded streams exceed {_limit} bytes for this task.",
                nameof(PdfLimits.MaxDecodedBytesPerFile), _limit, sourceOffset);
    }

    /// <summary>Puts back the budget that was current before, when disposed.</summary>
    public readonly struct Scope : IDisposable
    {
        private readonly DecodeBudget? _previous;

        internal Scope(DecodeBudget? previous) => _previous = previous;

        /// <inheritdoc/>
        public void Dispose() => Ambient.Value = _previous;
    }
}
