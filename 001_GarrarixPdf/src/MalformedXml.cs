using System;
using System.Xml;

namespace Garrarix.Pdf;

/// <summary>
/// Tells whether an exception raised while reading XML means the XML is
/// malformed, and turns such a failure into an XmlException.
/// </summary>
internal static class MalformedXml
{
    /// <summary>
    /// An ArgumentOutOfRangeException also counts as malformed XML; every other exception, and a
    /// null one, gives false.
    /// </summary>
    internal static bool Is(Exception exception) =>
        exception is XmlException or ArgumentOutOfRangeException;

    // Passes an XmlException through as it is and wraps anything else.
    internal static XmlException AsXmlException(Exception exception) =>
        exception as XmlException
        ?? new XmlException("The XML holds bytes that are not text in its encoding.", exception);
}
