namespace Garrarix.Pdf.Designer.Editing;

using Garrarix.Pdf.Designer.Services;

/// <summary>
/// Where one named zone of a letter standard's window or signature area lies on a blank
/// page: points from the top-left corner, the designer's convention. <see cref="Standard"/>
/// is the catalog key (<c>din5008-form-b</c>) and <see cref="StandardName"/> what the user
/// reads (<c>DIN 5008 Form B</c>).
/// </summary>
public sealed record LetterZoneBox(
    string Standard,
    string StandardName,
    string Zone,
    double X,
    double Y,
    double Width,
    double Height)
{
    /// <summary>A guide's key — the standard and the zone.</summary>
    public string Key => this.Standard + ":" + this.Zone;

    /// <summary>The zone's placement on a page — what the canvas draws it with.</summary>
    public PageBox On(int pageNumber) => new(pageNumber, this.X, this.Y, this.Width, this.Height);
}
