namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
///     A colour, named, for a watermark. An empty <see cref="Value" /> leaves
///     the colour unset.
/// </summary>
public sealed record ColorChoice(string Name, string Value)
{
    /// <summary>True for the entry that leaves the colour unset.</summary>
    public bool IsAutomatic => Value.Length == 0;
}
