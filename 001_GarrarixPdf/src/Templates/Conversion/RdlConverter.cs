using System.Xml;
using System.Xml.Linq;

namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>
/// Converts an RDL report definition to a pdfmd template. What could only be approximated or not
/// converted is listed in <see cref="RdlConversionResult.Notes"/>. The file is treated as untrusted
/// input: it is parsed with external entity resolution off and a DTD is rejected.
/// </summary>
public static class RdlConverter
{
    /// <summary>
    /// The largest report definition <see cref="Load"/> accepts, in characters.
    /// </summary>
    public const int MaxCharacters = 64 << 20;

    /// <summary>
    /// The deepest element nesting a report definition may have and still be converted.
    /// </summary>
    public const int MaxNesting = 64;

    /// <summary>
    /// Converts an RDL report (<paramref name="rdl"/> is its XML text) to a pdfmd report
    /// template.
    /// </summary>
    public static RdlConversionResult Convert(string rdl, RdlConversionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(rdl);
        return new RdlConversion(Load(rdl), options ?? new RdlConversionOptions()).Run();
    }

    /// <summary>
    /// Parses a report definition's XML with line information: the parser does not resolve
    /// external entities and a DTD in the file is rejected.
    /// </summary>
    internal static XDocument Load(string rdl)
    {
        // Checked before parsing, so oversized text never reaches the parser. The limit, 64 << 20,
        // is 67,108,864 characters.
        if (rdl.Length > MaxCharacters)
            throw new FormatException($"The report definition has more than {MaxCharacters} characters.");
        try
        {
            using var reader = XmlReader.Create(
                new StringReader(rdl),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0 });
            // Line information is kept so notes can give the line of their element.
            return XDocument.Load(reader, LoadOptions.SetLineInfo);
        }
        catch (Exception ex) when (MalformedXml.Is(ex))
        {
            // Only failures that MalformedXml.Is accepts become FormatException, keeping the
            // parser message and the inner exception. Other exceptions pass through unchanged.
            throw new FormatException("The report definition is not well-formed XML: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads a report definition from a stream (UTF-8 unless a byte order mark says otherwise) and
    /// converts it. The stream is left open.
    /// </summary>
    public static RdlConversionResult Convert(Stream rdl, RdlConversionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(rdl);
        // The caller owns the stream, so disposing the reader must not close it.
        using var reader = new StreamReader(rdl, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var buffer = new char[81920];
        var text = new System.Text.StringBuilder();
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            text.Append(buffer, 0, read);
            // Checked after each chunk, so reading an oversized stream stops at most one buffer
            // (81,920 characters) past the limit.
            if (text.Length > MaxCharacters)
                throw new FormatException($"The report definition has more than {MaxCharacters} characters.");
        }
        return Convert(text.ToString(), options);
    }
}
