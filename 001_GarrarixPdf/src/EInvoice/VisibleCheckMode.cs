namespace Garrarix.Pdf.EInvoice;

/// <summary>What is done with the check of the visible text against the XML.</summary>
public enum VisibleCheckMode
{
    /// <summary>No check.</summary>
    Off,

    /// <summary>No check.</summary>
    None,

    /// <summary>The findings are reported.</summary>
    Report,

    /// <summary>The findings are reported as information.</summary>
    Inform,

    /// <summary>The findings are reported as warnings.</summary>
    Check,

    /// <summary>A mismatch fails the document.</summary>
    Fail,
}
