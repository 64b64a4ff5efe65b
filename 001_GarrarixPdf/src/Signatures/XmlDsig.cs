using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Shared pieces of XML signature handling: namespaces, algorithm URIs,
/// safe loading, serialisation and namespace declaration.
/// </summary>
internal static class XmlDsig
{
    /// <summary>XMLDSig 1.0.</summary>
    public const string Namespace = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>XAdES 1.3.2.</summary>
    public const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

    /// <summary>XAdES 1.4.1.</summary>
    public const string Xades141Namespace = "http://uri.etsi.org/01903/v1.4.1#";

    /// <summary>XAdES 1.2.2.</summary>
    public const string Xades122Namespace = "http://uri.etsi.org/01903/v1.2.2#";

    /// <summary>The <c>Type</c> a Reference to the signed properties carries.</summary>
    public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

    /// <summary>The namespace xmlns declarations live in.</summary>
    public const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";

    /// <summary>The enveloped-signature transform.</summary>
    public const string Enveloped = Namespace + "enveloped-signature";

    /// <summary>XPath Filter 1.0.</summary>
    public const string XPath = "http://www.w3.org/TR/1999/REC-xpath-19991116";

    /// <summary>XMLDSig §6.6.1: undo the base64 the referenced document was spelled in.</summary>
    public const string Base64Transform = Namespace + "base64";

    /// <summary>SHA-1.</summary>
    public const string Sha1 = Namespace + "sha1";

    /// <summary>SHA-256.</summary>
    public const string Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";

    /// <summary>SHA-384.</summary>
    public const string Sha384 = "http://www.w3.org/2001/04/xmldsig-more#sha384";

    /// <summary>SHA-512.</summary>
    public const string Sha512 = "http://www.w3.org/2001/04/xmlenc#sha512";

    /// <summary>
    /// The largest document accepted, in characters. 256 Mi characters is far
    /// beyond any honest signature, whose weight is measured in kilobytes.
    /// </summary>
    public const long MaxCharacters = 268_435_456;

    /// <summary>
    /// How many levels below a checked root any element may be nested before
    /// the document is refused.
    /// </summary>
    public const int MaxDepth = 256;

    /// <summary>
    /// The digest URI for <paramref name="hash"/>. The inverse of
    /// <see cref="HashOfDigestUri"/>.
    /// </summary>
    public static string DigestUri(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA1" => Sha1,
        "SHA256" => Sha256,
        "SHA384" => Sha384,
        "SHA512" => Sha512,
        _ => throw new ArgumentException("The hash algorithm " + hash.Name + " is not supported.", nameof(hash)),
    };

    /// <summary>
    /// The hash <paramref name="uri"/> names, or <c>null</c> for a digest
    /// method that is not supported.
    /// </summary>
    public static HashAlgorithmName? HashOfDigestUri(string uri) => uri switch
    {
        Sha1 => HashAlgorithmName.SHA1,
        Sha256 => HashAlgorithmName.SHA256,
        Sha384 => HashAlgorithmName.SHA384,
        Sha512 => HashAlgorithmName.SHA512,
        _ => null,
    };

    /// <summary>
    /// The SignatureMethod URI for <paramref name="key"/> and
    /// <paramref name="hash"/>. Only the SHA-2 family is produced.
    /// </summary>
    public static string SignatureUri(PdfSignatureKeyType key, HashAlgorithmName hash)
    {
        // SHA-1 is refused here, although ReadSignatureUri still reads SHA-1 URIs.
        var n = hash.Name switch
        {
            "SHA256" => "sha256",
            "SHA384" => "sha384",
            "SHA512" => "sha512",
            _ => throw new ArgumentException("The hash algorithm " + hash.Name + " is not supported for signing.", nameof(hash)),
        };

        // Any key type other than Rsa and RsaPss gets an ECDSA URI.
        return key switch
        {
            PdfSignatureKeyType.Rsa => "http://www.w3.org/2001/04/xmldsig-more#rsa-" + n,

            PdfSignatureKeyType.RsaPss => "http://www.w3.org/2007/05/xmldsig-more#" + n + "-rsa-MGF1",

            _ => "http://www.w3.org/2001/04/xmldsig-more#ecdsa-" + n,
        };
    }

    /// <summary>
    /// The key and hash a SignatureMethod URI names, or <c>null</c> for any
    /// other.
    /// </summary>
    public static (PdfSignatureKeyType Key, HashAlgorithmName Hash)? ReadSignatureUri(string uri) => uri switch
    {
        "http://www.w3.org/2000/09/xmldsig#rsa-sha1" => (PdfSignatureKeyType.Rsa, HashAlgorithmName.SHA1),
        "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" => (PdfSignatureKeyType.Rsa, HashAlgorithmName.SHA256),
        "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384" => (PdfSignatureKeyType.Rsa, HashAlgorithmName.SHA384),
        "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512" => (PdfSignatureKeyType.Rsa, HashAlgorithmName.SHA512),
        "http://www.w3.org/2007/05/xmldsig-more#sha256-rsa-MGF1" => (PdfSignatureKeyType.RsaPss, HashAlgorithmName.SHA256),
        "http://www.w3.org/2007/05/xmldsig-more#sha384-rsa-MGF1" => (PdfSignatureKeyType.RsaPss, HashAlgorithmName.SHA384),
        "http://www.w3.org/2007/05/xmldsig-more#sha512-rsa-MGF1" => (PdfSignatureKeyType.RsaPss, HashAlgorithmName.SHA512),
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha1" => (PdfSignatureKeyType.Ecdsa, HashAlgorithmName.SHA1),
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256" => (PdfSignatureKeyType.Ecdsa, HashAlgorithmName.SHA256),
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384" => (PdfSignatureKeyType.Ecdsa, HashAlgorithmName.SHA384),
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512" => (PdfSignatureKeyType.Ecdsa, HashAlgorithmName.SHA512),
        _ => null,
    };

    /// <summary>
    /// Reads a document from bytes with no external access of any kind: DTDs
    /// are prohibited and no resolver is set. The size is bounded by
    /// <see cref="MaxCharacters"/> and the nesting by <see cref="MaxDepth"/>.
    /// </summary>
    public static XmlDocument Load(ReadOnlyMemory<byte> xml)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,

            // Whitespace, comments and instructions are the document, not
            // presentation — a signature over canonical octets counts every one.
            IgnoreWhitespace = false,
            IgnoreComments = false,
            IgnoreProcessingInstructions = false,
            MaxCharactersInDocument = MaxCharacters,
            CloseInput = true,
        };

        // PreserveWhitespace keeps whitespace-only text nodes, which the canonical form and
        // digests include. The document gets no resolver either.
        var document = new XmlDocument
        {
            PreserveWhitespace = true,
            XmlResolver = null,
        };

        // An array-backed memory is read in place; any other is copied once into a fresh array.
        var stream = MemoryMarshal.TryGetArray(xml, out ArraySegment<byte> array) && array.Array is not null
            ? new MemoryStream(array.Array, array.Offset, array.Count, writable: false)
            : new MemoryStream(xml.ToArray(), writable: false);
        try
        {
            // CloseInput is set, so disposing the reader also disposes the stream.
            using var reader = XmlReader.Create(stream, settings);
            document.Load(reader);
        }
        catch (ArgumentOutOfRangeException outOfRange)
        {
            // An ArgumentOutOfRangeException from loading is rethrown as what AsXmlException
            // returns.
            throw MalformedXml.AsXmlException(outOfRange);
        }

        // Depth is checked only once the tree is built, so nesting is limited only within the size
        // MaxCharacters already caps.
        CheckDepth(document);
        return document;
    }

    /// <summary>
    /// Walks <paramref name="root"/>'s contents depth-first, in document order,
    /// refusing the first one that opens more than <see cref="MaxDepth"/>
    /// levels deeper than it.
    /// </summary>
    public static void CheckDepth(XmlNode root)
    {
        // The walk is iterative, so checking a deeply nested document never deepens the call
        // stack. A direct child of root counts as depth 0, and each step down to a first child
        // adds one. A node 257 steps below a child of root is refused.
        var depth = 0;
        // After a climb, the walk resumes at the next sibling of the last node it left.
        for (var current = root.FirstChild; current != null; current = current.NextSibling)
        {
            XmlNode? first;
            while ((first = current.FirstChild) != null)
            {
                if (++depth > MaxDepth)
                {
                    throw new XmlException("The XML nests deeper than " + MaxDepth + " levels.");
                }

                current = first;
            }

            // Climb out of finished subtrees one level per step, until some ancestor has a next
            // sibling for the outer loop to move to.
            while (current.NextSibling == null)
            {
                // Reaching root means all of its contents have been visited.
                if ((current = current.ParentNode!) == null || ReferenceEquals(current, root))
                {
                    return;
                }

                depth--;
            }
        }
    }

    /// <summary>
    /// Serialises a document as UTF-8, and only as UTF-8. The declaration's
    /// <c>encoding=</c> talks about these bytes and so is written as what
    /// they are.
    /// </summary>
    public static byte[] Save(XmlDocument document)
    {
        // This changes the caller's document: any encoding the declaration named is replaced,
        // since the writer emits only UTF-8.
        if (document.FirstChild is XmlDeclaration declaration)
        {
            declaration.Encoding = "UTF-8";
        }

        // Entitize writes carriage returns in text as character references, so a reparse does not
        // normalise them away. A document with no declaration gets none added.
        var settings = new XmlWriterSettings
        {
            // Without the byte-order mark — it is not a character of the
            // content.
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            NewLineHandling = NewLineHandling.Entitize,
            OmitXmlDeclaration = document.FirstChild is not XmlDeclaration,
            CloseOutput = false,
        };

        using var stream = new MemoryStream();
        // Disposing the writer flushes it before the bytes are copied out. CloseOutput false
        // leaves the stream to the outer using.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            document.Save(writer);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Adds an xmlns declaration to <paramref name="element"/> and each of its
    /// descendants for every prefix it uses that is not already bound to the
    /// same namespace in scope, starting from the declarations of its
    /// ancestors and the implicit <c>xml</c> binding.
    /// </summary>
    public static void DeclareNamespaces(XmlElement element)
    {
        static void Declare(XmlElement element, Dictionary<string, string> inherited)
        {
            // Each element gets its own copy, so declarations found or added here reach its
            // descendants but not its siblings.
            Dictionary<string, string> scope = new(inherited, StringComparer.Ordinal);
            Declared(element, scope);
            Need(element, element.Prefix, element.NamespaceURI, scope);
            // Take a snapshot first, since Need appends attributes to this same collection while
            // it is walked.
            foreach (XmlAttribute attribute in element.Attributes.Cast<XmlAttribute>().ToList())
            {
                // xmlns attributes are declarations themselves, and an unprefixed attribute is in
                // no namespace whatever the default. Neither needs a declaration.
                if (attribute.NamespaceURI != XmlnsNamespace && attribute.Prefix.Length != 0)
                {
                    Need(element, attribute.Prefix, attribute.NamespaceURI, scope);
                }
            }

            foreach (XmlElement child in Elements(element).ToList())
            {
                Declare(child, scope);
            }
        }

        static void Need(XmlElement element, string prefix, string ns, Dictionary<string, string> scope)
        {
            // An unbound prefix needs a declaration unless its namespace is empty. So an
            // unprefixed element in no namespace, under a default namespace, gets xmlns="" to undo
            // that default.
            if (scope.TryGetValue(prefix, out var bound) ? bound == ns : ns.Length == 0)
            {
                return;
            }

            // The default namespace is declared by an attribute named xmlns, and a prefix p by
            // xmlns:p.
            XmlAttribute attribute = prefix.Length == 0
                ? element.OwnerDocument!.CreateAttribute("xmlns", XmlnsNamespace)
                : element.OwnerDocument!.CreateAttribute("xmlns", prefix, XmlnsNamespace);
            attribute.Value = ns;
            element.Attributes.Append(attribute);
            // Descendants see this binding and do not repeat it.
            scope[prefix] = ns;
        }

        static void Declared(XmlElement element, Dictionary<string, string> scope)
        {
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.NamespaceURI == XmlnsNamespace)
                {
                    // xmlns="…" binds the empty prefix; xmlns:p="…" binds p, which is its local
                    // name.
                    scope[attribute.Prefix.Length == 0 ? string.Empty : attribute.LocalName] = attribute.Value;
                }
            }
        }

        // The xml prefix is bound implicitly, so it is never declared.
        Dictionary<string, string> inherited = new(StringComparer.Ordinal) { ["xml"] = "http://www.w3.org/XML/1998/namespace" };
        List<XmlElement> ancestors = [];
        for (XmlNode? node = element.ParentNode; node is XmlElement ancestor; node = ancestor.ParentNode)
        {
            ancestors.Add(ancestor);
        }

        // Apply the outermost ancestor first, so a nearer ancestor's declaration of a prefix
        // replaces a farther one's.
        for (int i = ancestors.Count - 1; i >= 0; i--)
        {
            Declared(ancestors[i], inherited);
        }

        Declare(element, inherited);
    }

    /// <summary>
    /// Turns a DER ECDSA-Sig-Value into the fixed-size concatenation of R and
    /// S a SignatureValue carries, each padded to the curve's element size.
    /// </summary>
    public static byte[] EcdsaDerToConcatenated(ReadOnlySpan<byte> der, int keySizeBits)
    {
        // This is the byte count per field element, rounded up. P-256 gives 32; P-521 gives (521 +
        // 7) / 8 = 66, so its output is 132 bytes.
        var size = (keySizeBits + 7) / 8;
        var reader = new AsnReader(der.ToArray(), AsnEncodingRules.DER);
        AsnReader signature = reader.ReadSequence();
        // DER integers are big-endian and may carry a leading zero sign byte. They can be one byte
        // longer than size, or several bytes shorter.
        ReadOnlySpan<byte> r = signature.ReadIntegerBytes().Span;
        ReadOnlySpan<byte> s = signature.ReadIntegerBytes().Span;

        var concatenated = new byte[2 * size];
        Pad(r, concatenated.AsSpan(0, size));
        Pad(s, concatenated.AsSpan(size, size));
        return concatenated;
    }

    /// <summary>
    /// The value of <paramref name="element"/>'s attribute named Id, ID or id
    /// in no namespace, or <c>null</c> when it has none.
    /// </summary>
    public static string? IdOf(XmlElement element) => element.Attributes
        .Cast<XmlAttribute>()
        .FirstOrDefault(attribute => attribute.NamespaceURI.Length == 0 && attribute.LocalName is "Id" or "ID" or "id")
        ?.Value;

    /// <summary>
    /// The first element child of <paramref name="parent"/> with the given
    /// namespace and local name, or <c>null</c>.
    /// </summary>
    public static XmlElement? Child(XmlNode parent, string ns, string localName)
    {
        foreach (var node in parent.ChildNodes)
        {
            if (node is XmlElement e && e.LocalName == localName && e.NamespaceURI == ns)
            {
                return e;
            }
        }

        return null;
    }

    /// <summary>Every element child of <paramref name="parent"/> with the given namespace and local name.</summary>
    public static IEnumerable<XmlElement> Children(XmlNode parent, string ns, string localName)
    {
        foreach (var node in parent.ChildNodes)
        {
            if (node is XmlElement e && e.LocalName == localName && e.NamespaceURI == ns)
            {
                yield return e;
            }
        }
    }

    /// <summary>Every element child of <paramref name="parent"/>, in document order; other nodes are skipped.</summary>
    public static IEnumerable<XmlElement> Elements(XmlNode parent)
    {
        foreach (var node in parent.ChildNodes)
        {
            if (node is XmlElement element)
            {
                yield return element;
            }
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only text gives an empty array. Anything else that is not valid
    /// base64 throws FormatException.
    /// </summary>
    public static byte[] FromBase64(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        // base64Binary may be wrapped with whitespace anywhere; drop it before
        // decoding.
        StringBuilder builder = new(text.Length);
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
            {
                builder.Append(c);
            }
        }

        return Convert.FromBase64String(builder.ToString());
    }

    private static void Pad(ReadOnlySpan<byte> value, Span<byte> target)
    {
        // Drop leading zeros, the sign byte included, so a 33-byte r that starts with zero fits a
        // 32-byte field.
        while (value.Length > 0 && value[0] == 0)
        {
            value = value[1..];
        }

        if (value.Length > target.Length)
        {
            throw new CryptographicException("The ECDSA signature does not fit the curve size.");
        }

        // The value is right-aligned, and the bytes before it stay zero from the new array. A
        // 31-byte value gets one zero byte in front.
        value.CopyTo(target[^value.Length..]);
    }
}

/// <summary>
/// Why one of a signature's references did not resolve.
/// </summary>
/// <param name="message">What was wrong with the reference.</param>
/// <param name="unsupported">The reference is well formed, but nothing here resolves its scheme.</param>
internal sealed class XmlReferenceException(string message, bool unsupported = false) : Exception(message)
{
    /// <summary>
    /// <c>true</c> when the reference is well formed but nothing here
    /// resolves its scheme.
    /// </summary>
    public bool Unsupported { get; } = unsupported;
}
