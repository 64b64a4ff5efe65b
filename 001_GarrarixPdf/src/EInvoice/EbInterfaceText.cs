namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Text helpers for ebInterface.
/// </summary>
internal static class EbInterfaceText
{
    /// <summary>The names joined with a comma and a space.</summary>
    public static string Join(IEnumerable<string> names)
    {
        // Empty input gives an empty string, and no separator comes before the first name.
        var text = new System.Text.StringBuilder();
        foreach (var name in names)
        {
            if (text.Length > 0) text.Append(", ");
            text.Append(name);
        }
        return text.ToString();
    }
}
