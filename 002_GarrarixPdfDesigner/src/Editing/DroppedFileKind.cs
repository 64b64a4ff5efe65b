namespace Garrarix.Pdf.Designer.Editing;

/// <summary>What a file dropped on the designer is taken as.</summary>
public enum DroppedFileKind
{
    /// <summary>Anything the designer does not take.</summary>
    Other,

    /// <summary>A picture to place.</summary>
    Image,

    /// <summary>A template to open.</summary>
    Template,

    /// <summary>Data to merge (JSON or CSV).</summary>
    Data,
}
