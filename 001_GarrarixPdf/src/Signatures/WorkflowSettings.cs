using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// What new signatures should demand of the recipients who follow — read from an existing one
/// and written into the next, so a workflow that has already begun is not silently forgotten
/// by whoever signs last.
/// </summary>
internal sealed record WorkflowSettings(
    IReadOnlyList<string> After, PdfFieldLock Lock, DocMdp? LockDocument);
