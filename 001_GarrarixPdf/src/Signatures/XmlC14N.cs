/*
 * Converts between XML canonicalization algorithm URIs and records of kind, comment handling and
 * prefix list: FromUri parses a URI, and Uri rebuilds it from Kind and WithComments only, ignoring
 * InclusivePrefixes.
 */
using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Signatures;
internal sealed record XmlC14N(XmlC14NKind Kind, bool WithComments, IReadOnlyList<string> InclusivePrefixes)
{
    public const string Inclusive10Uri = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    public const string Inclusive10CommentsUri = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315#WithComments";
    public const string Inclusive11Uri = "http://www.w3.org/2006/12/xml-c14n11";
    public const string Inclusive11CommentsUri = "http://www.w3.org/2006/12/xml-c14n11#WithComments";
    public const string Exclusive10Uri = "http://www.w3.org/2001/10/xml-exc-c14n#";
    public const string Exclusive10CommentsUri = "http://www.w3.org/2001/10/xml-exc-c14n#WithComments";

    /// <summary>
    /// Inclusive 1.0 without comments or prefixes; FromUri returns this same instance for
    /// Inclusive10Uri.
    /// </summary>
    public static XmlC14N Default { get; } = new(XmlC14NKind.Inclusive10, false, Array.Empty<string>());

    /// <summary>
    /// The final arm covers Exclusive10 with comments and any other Kind value.
    /// </summary>
    public string Uri => Kind switch
    {
        XmlC14NKind.Inclusive10 when !WithComments => Inclusive10Uri,
        XmlC14NKind.Inclusive10 => Inclusive10CommentsUri,
        XmlC14NKind.Inclusive11 when !WithComments => Inclusive11Uri,
        XmlC14NKind.Inclusive11 => Inclusive11CommentsUri,
        XmlC14NKind.Exclusive10 when !WithComments => Exclusive10Uri,
        _ => Exclusive10CommentsUri
    };

    public static XmlC14N? FromUri(string uri, string? inclusivePrefixes = null)
    {
        // Splits on whitespace and drops empty entries, so "a  b\tc" gives ["a","b","c"]; null or
        // blank input gives no prefixes.
        var prefixes = string.IsNullOrWhiteSpace(inclusivePrefixes)
            ? Array.Empty<string>()
            : inclusivePrefixes.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Only exclusive forms keep the parsed prefixes; an unrecognized URI yields null instead
        // of throwing.
        return uri switch
        {
            Inclusive10Uri => Default,
            Inclusive10CommentsUri => new(XmlC14NKind.Inclusive10, true, Array.Empty<string>()),
            Inclusive11Uri => new(XmlC14NKind.Inclusive11, false, Array.Empty<string>()),
            Inclusive11CommentsUri => new(XmlC14NKind.Inclusive11, true, Array.Empty<string>()),
            Exclusive10Uri => new(XmlC14NKind.Exclusive10, false, prefixes),
            Exclusive10CommentsUri => new(XmlC14NKind.Exclusive10, true, prefixes),
            _ => null
        };
    }
}
