using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// A count of decoded bytes shared by the decodes of one piece of work. While a budget is
/// current on a flow of work, streams decoded there count against it instead of against their
/// file's own budget.
/// </summary>
internal sealed class DecodeBudget : IDisposable
{
    private static readonly AsyncLocal<DecodeBudget?> CurrentBudget = new();
    private readonly DecodeBudget? _outer;
    private readonly bool _scoped;
    private long _total;

    /// <summary>A budget of <paramref name="limit"/> bytes, made current only by <see cref="Enter"/>.</summary>
    public DecodeBudget(long limit) => Limit = limit;

    private DecodeBudget(long limit, DecodeBudget? outer) : this(limit)
    {
        _outer = outer;
        _scoped = true;
    }

    /// <summary>The budget current on this flow of work, or null.</summary>
    public static DecodeBudget? Current => CurrentBudget.Value;

    /// <summary>The bytes this budget allows.</summary>
    public long Limit { get; }

    /// <summary>The bytes counted so far.</summary>
    public long Total => Interlocked.Read(ref _total);

    /// <summary>Opens a new budget and makes it current until it is disposed.</summary>
    public static DecodeBudget Open(long limit)
    {
        var budget = new DecodeBudget(limit, CurrentBudget.Value);
        CurrentBudget.Value = budget;
        return budget;
    }

    /// <summary>Makes this budget current until the returned scope is disposed.</summary>
    public IDisposable Enter()
    {
        var outer = CurrentBudget.Value;
        CurrentBudget.Value = this;
        return new Scope(outer);
    }

    /// <summary>Counts <paramref name="bytes"/> decoded; throws when the total passes the limit.</summary>
    public void Account(long bytes, long sourceOffset)
    {
        if (Interlocked.Add(ref _total, bytes) > Limit)
            throw new PdfLimitExceededException(
                $"Decoded streams exceed {Limit} bytes for this operation.",
                nameof(PdfLimits.MaxDecodedBytesPerFile), Limit, sourceOffset);
    }

    /// <summary>Ends a budget opened with <see cref="Open"/>: the one current before it is current again.</summary>
    public void Dispose()
    {
        if (_scoped && CurrentBudget.Value == this)
            CurrentBudget.Value = _outer;
    }

    private sealed class Scope(DecodeBudget? outer) : IDisposable
    {
        public void Dispose() => CurrentBudget.Value = outer;
    }
}
