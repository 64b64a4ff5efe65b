namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The edge an envelope opens on.</summary>
public enum EnvelopeOpening
{
    /// <summary>Top.</summary>
    Top,
    /// <summary>Left.</summary>
    Left,
    /// <summary>Right.</summary>
    Right,
}
