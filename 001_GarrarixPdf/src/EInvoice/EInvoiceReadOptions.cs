namespace Garrarix.Pdf.EInvoice;

/// <summary>Bounds and profile policy used when reading untrusted invoice XML.</summary>
public sealed record EInvoiceReadOptions
{
    /// <summary>
    /// These defaults apply when an initializer leaves the property unset. The init accessors check
    /// only values that are explicitly set.
    /// </summary>
    private readonly long _maxCharacters = 50_000_000;
    private readonly int _maxDepth = 64;
    private readonly int _maxNodes = 2_000_000;

    /// <summary>Largest nesting depth that <see cref="MaxDepth"/> accepts.</summary>
    public const int MaxDepthLimit = 1024;

    /// <summary>Largest XML text/CDATA/comment content accepted by the reader.</summary>
    public long MaxCharacters
    {
        get => _maxCharacters;
        init
        {
            // Zero and negative values throw ArgumentOutOfRangeException.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxCharacters = value;
        }
    }

    /// <summary>Largest XML element nesting depth accepted by the reader.</summary>
    public int MaxDepth
    {
        get => _maxDepth;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            // Depth is capped at 1024. Characters and nodes have no cap beyond their type's range.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, MaxDepthLimit);
            _maxDepth = value;
        }
    }

    /// <summary>Largest number of elements and attributes inspected by the reader.</summary>
    public int MaxNodes
    {
        get => _maxNodes;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _maxNodes = value;
        }
    }

    /// <summary>Converter used when a source guideline is unknown or a conversion needs one.</summary>
    public EInvoiceProfileRegistry? Profiles { get; init; }

    /// <summary>Returns the shared default read policy.</summary>
    public static EInvoiceReadOptions Default { get; } = new();
}
