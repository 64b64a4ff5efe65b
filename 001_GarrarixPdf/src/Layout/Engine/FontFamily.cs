namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The standard font families, which need no embedding.</summary>
public enum FontFamily
{
    /// <summary>Helvetica.</summary>
    Helvetica,
    /// <summary>Times.</summary>
    Times,
    /// <summary>Courier.</summary>
    Courier,
    /// <summary>The same as <see cref="Helvetica"/>.</summary>
    Default = Helvetica,
}
