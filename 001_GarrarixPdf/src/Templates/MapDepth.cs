namespace Garrarix.Pdf.Templates;

/// <summary>
/// How far in front a mapped element is drawn, for a source map's hit test: a higher depth answers first where
/// elements overlap. Flow content is the default.
/// </summary>
internal enum MapDepth
{
    /// <summary>Content drawn only by the fallback walk, with no place of its own: answers last.</summary>
    Orphan = -3,
    /// <summary>A background layer, behind everything on the page.</summary>
    Behind = -2,
    /// <summary>The authored page, header and footer layers of the document.</summary>
    Document = -1,
    /// <summary>The content of a flow.</summary>
    Flow = 0,
    /// <summary>A foreground layer, in front of the flow.</summary>
    InFront = 1,
}
