namespace Garrarix.Pdf.Layout;

/// <summary>Where endnotes are collected.</summary>
public enum EndnotePlacement
{
    /// <summary>Lists.</summary>
    Lists,
    /// <summary>Chapter.</summary>
    Chapter,
}
