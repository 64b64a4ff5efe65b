namespace Garrarix.Pdf.Layout.Letters;

/// <summary>How an address is flowed into a window.</summary>
public sealed record AddressWindowOptions
{
    /// <summary>The largest size the name, street and locality are written at, in points.</summary>
    public double FontSize { get; init; } = 10;

    /// <summary>The smallest size the address is flowed down to, in points.</summary>
    public double MinFontSize { get; init; } = 8;

    /// <summary>The size the sender's return line is flowed at, in points.</summary>
    public double ReturnLineFontSize { get; init; } = 7;

    /// <summary>The smallest size an overlong return line is flowed down to, in points.</summary>
    public double MinReturnLineFontSize { get; init; } = 6;

    /// <summary>The size the remark lines above the address are flowed at, in points.</summary>
    public double RemarkFontSize { get; init; } = 8;

    /// <summary>The smallest size a remark is flowed down to, in points.</summary>
    public double MinRemarkFontSize { get; init; } = 6;

    /// <summary>The line height, as a multiple of the font size.</summary>
    public double LineHeight { get; init; } = 1.2;

    /// <summary>The PDF standard font family the lines are set in.</summary>
    public string FontFamily { get; init; } = "Helvetica";

    /// <summary>The string the segments of one return line are joined by.</summary>
    public string ReturnLineSeparator { get; init; } = " · ";

    /// <summary>Whether the return line is underlined.</summary>
    public bool UnderlineReturnLine { get; init; } = true;

    /// <summary>
    ///     Whether the flow stops short of where the letter folds, so every line stays clear of
    ///     the folding marks.
    /// </summary>
    public bool KeepFlowClear { get; init; } = true;

    /// <summary>
    ///     The ISO 3166-1 alpha-2 country of the sender, for a per-country layout;
    ///     <see langword="null" /> for the standard zone placement.
    /// </summary>
    public string? SenderCountry { get; init; }

    /// <summary>The two-letter language code the letter and its remarks are written in.</summary>
    public string? Language { get; init; }

    /// <summary>The shared defaults, for a caller with nothing to override.</summary>
    public static AddressWindowOptions Default { get; } = new();
}
