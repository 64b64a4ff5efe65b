using System.Text;

namespace Garrarix.Pdf;

/// <summary>An ISO/IEC 15434 message: the header "[)>" and RS, then formats, then EOT.</summary>
public sealed class Iso15434Message
{
    /// <summary>RECORD SEPARATOR, character 30.</summary>
    public const char RecordSeparator = '\u001E';

    /// <summary>GROUP SEPARATOR, character 29.</summary>
    public const char GroupSeparator = '\u001D';

    /// <summary>END OF TRANSMISSION, character 4.</summary>
    public const char EndOfTransmission = '\u0004';

    /// <summary>The header that opens a message, followed by RS.</summary>
    public const string Header = "[)>";

    private Iso15434Message(IReadOnlyList<Iso15434Format> formats) => Formats = formats;

    /// <summary>The formats, in order.</summary>
    public IReadOnlyList<Iso15434Format> Formats { get; }

    /// <summary>A message of formats, each with a header of two digits.</summary>
    public static Iso15434Message Of(params Iso15434Format[] formats)
    {
        ArgumentNullException.ThrowIfNull(formats);
        if (formats.Length == 0)
            throw new ArgumentException("An ISO/IEC 15434 message needs at least one format.", nameof(formats));
        foreach (var format in formats)
        {
            ArgumentNullException.ThrowIfNull(format, nameof(formats));
            // Only the header is checked here; the body is written as it stands.
            if (format.Header.Length != 2 || format.Header.All(char.IsAsciiDigit) == false)
                throw new ArgumentException($"A format header has two digits, not '{format.Header}'.", nameof(formats));
        }
        // The array is copied, so changing the caller's array afterwards leaves the message
        // unchanged.
        return new([.. formats]);
    }

    /// <summary>The message text: the header and RS, then each format's header, GS, body and RS, then EOT.</summary>
    public override string ToString()
    {
        // For one format "06" with body "1T42", the text is "[)>", RS, "06", GS, "1T42", RS, EOT.
        var builder = new StringBuilder(Header).Append(RecordSeparator);
        foreach (var format in Formats)
            builder.Append(format.Header).Append(GroupSeparator).Append(format.Data).Append(RecordSeparator);
        return builder.Append(EndOfTransmission).ToString();
    }

    /// <summary>A message as ToString writes it, each format with its raw body.</summary>
    /// <exception cref="FormatException">The text is not a message as ToString writes it.</exception>
    public static Iso15434Message Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var header = Header + RecordSeparator;
        // The minimum length keeps the RS after the header from also counting as the closing RS in
        // "[)>" RS EOT.
        if (text.Length < header.Length + 2 || text.StartsWith(header, StringComparison.Ordinal) == false
                                            || text.EndsWith(RecordSeparator + "" + EndOfTransmission, StringComparison.Ordinal) == false)
            throw new FormatException($"An ISO/IEC 15434 message starts with '{Header}' and RS and ends with RS and EOT.");
        var formats = new List<Iso15434Format>();
        // The header, its RS and the closing RS and EOT are removed. An empty remainder splits
        // into one empty chunk, which the next check refuses.
        foreach (var chunk in text[header.Length..^2].Split(RecordSeparator))
        {
            // The header is the two characters before GS and is not tested for digits. The body is
            // everything after, GS included.
            if (chunk.Length < 3 || chunk[2] != GroupSeparator)
                throw new FormatException($"A format starts with a two-digit header and GS: '{chunk}'.");
            formats.Add(new Iso15434Format(chunk[..2], chunk[3..]));
        }
        // The private constructor skips the header checks of Of.
        return new Iso15434Message(formats);
    }
}
