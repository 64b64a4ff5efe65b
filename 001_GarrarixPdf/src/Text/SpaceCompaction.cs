namespace Garrarix.Pdf.Text;

/// <summary>Removes the spaces from runs of text.</summary>
internal static class SpaceCompaction
{
    /// <summary>The given run of text with every space removed from it.</summary>
    internal static string RemoveSpaces(string value) => value.Replace(" ", string.Empty, StringComparison.Ordinal);
}
