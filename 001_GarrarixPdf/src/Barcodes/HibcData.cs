namespace Garrarix.Pdf.Barcodes;

/// <summary>A HIBC 2.6 message — the primary unit label plus any secondary data, with its closing check character.</summary>
public sealed record HibcData(
    string? Labeler,
    string? Product,
    int? UnitOfMeasure,
    HibcSecondary? Secondary,
    char? LinkCharacter,
    char CheckCharacter)
{
    /// <summary>Returns <see langword="true"/> when <paramref name="secondary"/> is properly linked to this primary
    /// message: this message carries a labeler and no secondary of its own, and <paramref name="secondary"/>'s link
    /// character matches this message's check character.</summary>
    public bool Links(HibcData secondary)
    {
        // A null argument throws instead of returning false.
        ArgumentNullException.ThrowIfNull(secondary);
        // A secondary with no link character never links, because a null char? never equals the
        // check character.
        return Labeler is not null && Secondary is null && secondary.LinkCharacter == CheckCharacter;
    }
}
