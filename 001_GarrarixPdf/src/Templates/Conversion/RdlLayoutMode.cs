namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>How a converted report is laid out.</summary>
public enum RdlLayoutMode
{
    /// <summary>Chosen from the report: fixed positions when its body fits on one page and holds no data region, else a flow.</summary>
    Auto,
    /// <summary>The report's items flow one after another, as blocks, tables and columns.</summary>
    Flow,
    /// <summary>Every item is placed at its position on the page.</summary>
    Fixed,
}
