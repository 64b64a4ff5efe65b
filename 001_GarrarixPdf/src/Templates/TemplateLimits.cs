namespace Garrarix.Pdf.Templates;

/// <summary>
/// Caps on the cost and size of reading and rendering a template, the work a template supplied
/// by anyone could otherwise turn into an unbounded job: an expression that repeats a string
/// into another, a loop over another, a table around another, each small as text and large as
/// work.
/// </summary>
public sealed record TemplateLimits
{
    /// <summary>The default caps.</summary>
    public static TemplateLimits Default { get; } = new();

    /// <summary>The largest size of a template source, in UTF-16 characters. The default is 1,000,000.</summary>
    public int MaxTemplateCharacters
    {
        get => _maxTemplateCharacters;
        // A with expression runs these init accessors, so a copy is checked the same way.
        init => _maxTemplateCharacters = Positive(value, nameof(MaxTemplateCharacters));
    }

    /// <summary>The largest size of the XML a template may be expanded into, in UTF-16 characters. The default admits a four-times expansion, 4,000,000.</summary>
    public int MaxExpandedCharacters
    {
        get => _maxExpandedCharacters;
        // This default is fixed, not derived from MaxTemplateCharacters; raising that cap does not
        // raise this one.
        init => _maxExpandedCharacters = Positive(value, nameof(MaxExpandedCharacters));
    }

    /// <summary>The deepest nesting of elements in a template. The default is 64.</summary>
    public int MaxDepth
    {
        get => _maxDepth;
        init => _maxDepth = Positive(value, nameof(MaxDepth));
    }

    /// <summary>The most iterations a loop may run in a template. The default is 10,000.</summary>
    public int MaxLoopIterations
    {
        get => _maxLoopIterations;
        // Zero is admitted here, unlike the caps checked by Positive.
        init => _maxLoopIterations = NotNegative(value, nameof(MaxLoopIterations));
    }

    /// <summary>The most elements a template may draw in one render. The default is 1,000,000.</summary>
    public int MaxRenderedNodes
    {
        get => _maxRenderedNodes;
        init => _maxRenderedNodes = Positive(value, nameof(MaxRenderedNodes));
    }

    /// <summary>The deepest nesting of <c>t:include</c> in a template. The default is 8.</summary>
    public int MaxIncludeDepth
    {
        get => _maxIncludeDepth;
        // Zero is admitted here, as for MaxLoopIterations.
        init => _maxIncludeDepth = NotNegative(value, nameof(MaxIncludeDepth));
    }

    /// <summary>The longest an expression may be. The default is 2,000 characters.</summary>
    public int MaxExpressionLength
    {
        get => _maxExpressionLength;
        init => _maxExpressionLength = Positive(value, nameof(MaxExpressionLength));
    }

    /// <summary>The largest image a template may embed as a data URI, in bytes. The default is 16,777,216 bytes (16 MB).</summary>
    public long MaxDataUriBytes
    {
        get => _maxDataUriBytes;
        init
        {
            // Zero is admitted; only a negative size is refused.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _maxDataUriBytes = value;
        }
    }

    /// <summary>
    /// These initializers set the defaults without passing through the checks above. The init
    /// accessors can still write the readonly fields.
    /// </summary>
    private readonly int _maxTemplateCharacters = 1_000_000;
    private readonly int _maxExpandedCharacters = 4_000_000;
    private readonly int _maxDepth = 64;
    private readonly int _maxLoopIterations = 10_000;
    private readonly int _maxRenderedNodes = 1_000_000;
    private readonly int _maxIncludeDepth = 8;
    private readonly int _maxExpressionLength = 2_000;
    /// <summary>
    /// The product is computed as a long: 16 × 1024 × 1024 = 16,777,216.
    /// </summary>
    private readonly long _maxDataUriBytes = 16L * 1024 * 1024;

    private static int Positive(int value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(value, 1, name);
        return value;
    }

    private static int NotNegative(int value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value, name);
        return value;
    }
}
