namespace Garrarix.Pdf.Layout;

/// <summary>How a background picture is repeated along one axis.</summary>
public enum PictureRepeat
{
    /// <summary>No repeat.</summary>
    NoRepeat,
    /// <summary>Repeat.</summary>
    Repeat,
    /// <summary>Space.</summary>
    Space,
    /// <summary>Round.</summary>
    Round,
}
