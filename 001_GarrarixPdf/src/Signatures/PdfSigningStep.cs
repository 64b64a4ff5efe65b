namespace Garrarix.Pdf.Signatures;

/// <summary>The resolved signing situation of one existing signature field.</summary>
public sealed record PdfSigningStep
{
    /// <summary>The full field name as it appears in the form.</summary>
    public required string Field { get; init; }

    /// <summary>Whether the field already carries a completed signature.</summary>
    public bool IsSigned { get; init; }

    /// <summary>Whether that signature certifies the document.</summary>
    public bool IsCertification { get; init; }

    /// <summary>The signer name recorded by the already-completed signature, or
    /// <see langword="null"/> when the field isn't signed yet.</summary>
    public string? SignerName { get; init; }

    /// <summary>The signing time recorded by the already-completed signature;
    /// <see langword="null"/> when the field isn't signed yet or no valid time was
    /// recorded.</summary>
    public DateTimeOffset? SigningTime { get; init; }

    /// <summary>The reason the already-completed signature recorded for signing,
    /// or <see langword="null"/> when the field isn't signed yet or no reason was
    /// given.</summary>
    public string? Reason { get; init; }

    /// <summary>Fields that must be signed before this one. Empty when nothing
    /// constrains the order.</summary>
    public IReadOnlyList<string> After { get; init; } = [];

    /// <summary>The <c>/SigFieldLock</c> of an already-completed signature, or
    /// <see langword="null"/> when there is none.</summary>
    public PdfFieldLock? Lock { get; init; }

    /// <summary>The <c>/DocMDP</c> level an already-completed certification
    /// recorded, or <see langword="null"/> when there is none.</summary>
    public DocMdp? LockDocument { get; init; }

    /// <summary>Whether this step can be signed.</summary>
    public bool IsReady { get; init; }

    /// <summary>The checks that failed.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>The <c>/SV</c> seed value for this field, or <see langword="null"/>
    /// when there's nothing to constrain.</summary>
    public PdfSignatureSeedValue? SeedValue { get; init; }

    /// <summary>The length of the document revision associated with this step.</summary>
    internal long SignedRevisionLength { get; init; }
}
