namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// One style captured for copying: its name, the style it is based on, and its property settings.
/// </summary>
/// <param name="Name">Arriving style name.</param>
/// <param name="BasedOn">Arriving <c>based-on</c> parent; empty for a top-level style.</param>
/// <param name="Settings">Arriving <c>property="value"</c> lines.</param>
public sealed record CopiedStyle(string Name, string BasedOn, IReadOnlyDictionary<StyleProperty, string> Settings);
