namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// The working copy of the document a fatal error is recovered from.
/// </summary>
/// <param name="Name">
/// The file name of the copy.
/// </param>
///
/// <param name="Text">
/// The template exactly as the author sees it.
/// </param>
public sealed record CrashSnapshot (string Name, string Text);
