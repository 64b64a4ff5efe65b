namespace Garrarix.Pdf.Templates;

/// <summary>How a picture fills the box it is given.</summary>
public enum PictureFit
{
    /// <summary>Stretched to the box, its proportions given up.</summary>
    Fill,
    /// <summary>As large as fits inside the box, its proportions kept.</summary>
    Contain,
    /// <summary>As small as covers the whole box, its proportions kept and the overflow cut off.</summary>
    Cover,
    /// <summary>At its own size.</summary>
    None,
}
