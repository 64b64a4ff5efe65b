namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A style value as the Styles panel checked it: the text to write, or why it cannot be written.
/// </summary>
/// <param name="Value">The trimmed value to write; <c>null</c> removes the setting.</param>
/// <param name="Error">Why the value was refused, in one sentence; <c>null</c> when it is valid.</param>
public readonly record struct StyleValue(string? Value, string? Error)
{
    /// <summary>Whether the value may be written.</summary>
    public bool IsValid => Error is null;
}
