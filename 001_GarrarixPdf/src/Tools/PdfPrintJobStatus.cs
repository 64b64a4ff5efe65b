namespace Garrarix.Pdf.Tools;

/// <summary>
/// Status of a printer job from <c>Get-Job-Attributes</c> (RFC 8011), aggregated across
/// all returned attribute-groups.
/// </summary>
public sealed record PdfPrintJobStatus
{
    /// <summary>IPP <c>status-code</c> from the response header.</summary>
    public int StatusCode { get; init; }

    /// <summary><c>StatusCode</c> as its canonical IPP keyword, e.g. <c>successful-ok</c>.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>True when <c>StatusCode</c> is below <c>0x0100</c>.</summary>
    public bool Succeeded => StatusCode < 0x0100;

    /// <summary><c>job-id</c> member-attribute.</summary>
    public int JobId { get; init; }

    /// <summary>
    /// <c>job-state</c> member-attribute (RFC 8011 §5.3.7) rendered as its keyword:
    /// <c>pending</c>, <c>pending-held</c>, <c>processing</c>, <c>processing-stopped</c>,
    /// <c>canceled</c>, <c>aborted</c>, <c>completed</c>.
    /// </summary>
    public string? State { get; init; }

    /// <summary><c>job-state-reasons</c> member-attribute, one entry per reason keyword.</summary>
    public IReadOnlyList<string> StateReasons { get; init; } = [];

    /// <summary><c>job-state-message</c> member-attribute, when reported.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// <c>job-impressions-completed</c>; null when the printer does not report impressions.
    /// </summary>
    public int? ImpressionsCompleted { get; init; }

    /// <summary>True when <see cref="State"/> is <c>completed</c>, <c>aborted</c> or <c>canceled</c>, or <c>StatusCode</c> is <c>client-error-not-found</c> (0x0406).</summary>
    public bool IsFinished =>
        State is "completed" or "aborted" or "canceled" ||
        StatusCode == 0x0406;

    /// <summary>True when <see cref="State"/> is <c>completed</c>.</summary>
    public bool IsCompleted => State == "completed";
}
