namespace Garrarix.Pdf.Graphics;

/// <summary>How a tiling pattern's cells are spaced (<c>/TilingType</c>); the value is the one written.</summary>
public enum PdfTilingType
{
    /// <summary>Cells are spaced consistently, at the cost of slight distortion of their content.</summary>
    ConstantSpacing = 1,

    /// <summary>The cells' content is never distorted; the spacing may vary by a device pixel.</summary>
    NoDistortion = 2,

    /// <summary>Constant spacing that the device may make faster.</summary>
    ConstantSpacingFasterTiling = 3,
}
