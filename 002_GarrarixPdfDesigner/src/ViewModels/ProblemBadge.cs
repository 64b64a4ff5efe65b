using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One problem pinned to a page: where it is, how bad it is and why.
/// </summary>
public sealed record ProblemBadge(PageBox Box, bool IsError, string Message, SourcePosition Element);
