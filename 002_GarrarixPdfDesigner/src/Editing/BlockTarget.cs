namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Which part of the document a building block belongs in.</summary>
public enum BlockTarget
{
    /// <summary>The body's content.</summary>
    Content,

    /// <summary>A master page.</summary>
    Master,

    /// <summary>A master's header.</summary>
    Header,

    /// <summary>A master's footer.</summary>
    Footer,

    /// <summary>A line of the flowing text.</summary>
    FlowLine,

    /// <summary>A line anywhere, in flowing text or a fixed box.</summary>
    AnyLine,

    /// <summary>The whole document.</summary>
    Document,
}
