namespace Garrarix.Pdf.Forms;

/// <summary>A field script that did not run (ISO 32000-2 §12.6.3).</summary>
/// <param name="FieldName">The full name of the field whose script did not run.</param>
/// <param name="Trigger">The trigger the script is attached to.</param>
/// <param name="Reason">What went wrong.</param>
public sealed record PdfFieldScriptIssue(string FieldName, PdfFieldScriptTrigger Trigger, string Reason);
