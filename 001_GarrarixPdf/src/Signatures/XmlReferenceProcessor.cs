using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Resolves and canonicalizes one <c>ds:Reference</c> of an XML signature,
/// following the <c>Transforms</c> list the signer published. A reference
/// without a canonicalization transform is canonicalized with the default
/// method. An <c>XPath</c> transform is evaluated with the two expression
/// forms published by invoice platforms, and no other transform (for
/// instance <c>Base64</c> or XSLT) is supported.
/// </summary>
internal static partial class XmlReferenceProcessor
{
    private const string UblSignatureComponents = "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2";

    private const int MaxTransforms = 16;

    /// <summary>
    /// Dereferences and canonicalizes the element the reference points at.
    /// </summary>
    /// <param name="signature">The <c>ds:Signature</c> that owns the reference.</param>
    /// <param name="reference">The <c>ds:Reference</c> element.</param>
    /// <param name="target">The element at the end of the reference.</param>
    /// <param name="excludesContent">
    /// True when a transform removes content other than signatures, which
    /// makes an XPointer to the whole document or to the root signature
    /// unsafe for envelope detection.
    /// </param>
    public static byte[] Process(XmlElement signature, XmlElement reference,
        out XmlElement? target, out bool excludesContent)
    {
        XmlDocument document = signature.OwnerDocument!;

        // GetAttributeNode separates a missing URI, which is rejected, from URI="", which selects
        // the whole document.
        string? uri = reference.GetAttributeNode("URI")?.Value
            ?? throw new XmlReferenceException("A reference without a URI is not supported.", unsupported: true);

        bool wholeDocument = false;
        if (uri.Length == 0)
        {
            target = null;
        }
        else if (uri == "#xpointer(/)")
        {
            target = null;
            wholeDocument = true;
        }
        else if (uri.StartsWith("#xpointer(id(", StringComparison.Ordinal)
            && XPointerId().Match(uri) is { Success: true } xp)
        {
            target = FindById(document, xp.Groups["id"].Value);
            wholeDocument = true;
        }
        else if (uri.StartsWith('#') && uri.Length > 1 && !uri.Contains('(', StringComparison.Ordinal))
        {
            target = FindById(document, uri[1..]);
        }
        else
        {
            throw new XmlReferenceException(
                "The reference URI \"" + uri + "\" is not a same-document reference.", unsupported: true);
        }


        // The transforms, in document order. A C14N algorithm, if any, must
        // come last: it fixes the octets that are signed.
        List<Func<XmlElement, bool>> excluded = [];
        XmlC14N? c14n = null;

        XmlElement? transforms = XmlDsig.Child(reference, "http://www.w3.org/2000/09/xmldsig#", "Transforms");
        if (transforms is not null)
        {
            List<XmlElement> list = XmlDsig.Children(transforms, "http://www.w3.org/2000/09/xmldsig#", "Transform").ToList();
            // The count is checked before any transform is read, which bounds the work per
            // reference.
            if (list.Count > MaxTransforms)
            {
                throw new XmlReferenceException("The reference lists too many transforms.", unsupported: true);
            }

            foreach (XmlElement transform in list)
            {
                // This check runs before the next algorithm is read, so a canonicalization
                // transform is accepted only as the last entry.
                if (c14n is not null)
                {
                    throw new XmlReferenceException(
                        "A transform after canonicalization is not supported.", unsupported: true);
                }

                string algorithm = transform.GetAttribute("Algorithm");
                switch (algorithm)
                {
                    case "http://www.w3.org/2000/09/xmldsig#enveloped-signature":
                        // This removes only the Signature that owns this reference, not other
                        // signatures in the document.
                        excluded.Add(e => e == signature);
                        break;

                    case "http://www.w3.org/TR/1999/REC-xpath-19991116":
                        excluded.Add(XPathFilter(transform));
                        break;

                    default:
                        // Any algorithm other than the two filters is tried as a canonicalization
                        // method, and an unknown URI is rejected.
                        XmlC14N? transformed = XmlC14N.FromUri(algorithm, InclusivePrefixes(transform));
                        if (transformed is null)
                        {
                            throw new XmlReferenceException(
                                "The transform \"" + algorithm + "\" is not supported.", unsupported: true);
                        }

                        c14n = transformed;
                        break;
                    
                }
            }
        }

        // Without a C14N transform the signed octets are those of the
        // default canonicalization, except for an XPointer to the whole
        // document or to an identifier, whose octets keep the comments.
        c14n ??= wholeDocument ? XmlC14N.Default with { WithComments = true } : XmlC14N.Default;
        // Only an XPointer reference keeps comments. An empty URI or a bare fragment is
        // canonicalized without them even when its algorithm asks for comments, so URI="" with a
        // with-comments C14N signs comment-free octets.
        if (!wholeDocument && c14n.WithComments)
        {
            c14n = c14n with { WithComments = false };
        }

        // Several filters combine as a union: an element is left out when any transform removes
        // it.
        Func<XmlElement, bool>? exclude = excluded.Count switch
        {
            0 => null,
            1 => excluded[0],
            _ => e => excluded.Any(f => f(e)),
        };

        // Without a filter nothing is removed, so the tree is not walked.
        excludesContent = exclude is not null && ExcludesContent(target ?? document.DocumentElement!, exclude);

        // A null target canonicalizes the document node itself, not only its root element.
        return XmlCanonicalizer.Canonicalize(target ?? (XmlNode)document, c14n, exclude);
    }

    /// <summary>
    /// True when the filter removes an element that is not a signature of the
    /// document, which is what the envelope decision must then ignore.
    /// </summary>
    private static bool ExcludesContent(XmlElement root, Func<XmlElement, bool> filter)
    {
        if (root is null)
        {
            return false;
        }

        Stack<XmlElement> pending = new();
        pending.Push(root);

        while (pending.TryPop(out XmlElement? element))
        {
            if (filter(element))
            {
                // A removed subtree made only of signatures is harmless. Its descendants are not
                // walked, since the whole subtree is gone from the octets.
                if (!OnlySignatures(element))
                {
                    return true;
                }

                continue;
            }

            foreach (XmlElement child in XmlDsig.Elements(element))
            {
                pending.Push(child);
            }
        }

        return false;
    }

    private static bool OnlySignatures(XmlElement root)
    {
        Stack<XmlElement> pending = new();
        pending.Push(root);

        while (pending.TryPop(out XmlElement? element))
        {
            // A UBL or XMLDSig signature container is skipped as a whole.
            if (element.LocalName == "Signature" && element.NamespaceURI == "http://www.w3.org/2000/09/xmldsig#")
            {
                continue;
            }

            if (element.LocalName == "UBLDocumentSignatures" && element.NamespaceURI == UblSignatureComponents)
            {
                continue;
            }

            // Nothing may remain of the signed octets but the removed
            // containers themselves.
            foreach (XmlAttribute attribute in element.Attributes)
            {
                // Namespace declarations and an unqualified Id, ID or id attribute are tolerated.
                // Any other attribute counts as content.
                if (attribute.NamespaceURI != "http://www.w3.org/2000/xmlns/"
                    && !(attribute.NamespaceURI.Length == 0 && attribute.LocalName is "Id" or "ID" or "id"))
                {
                    return false;
                }
            }

            foreach (XmlNode node in element.ChildNodes)
            {
                switch (node)
                {
                    case XmlElement child:
                        pending.Push(child);
                        break;

                    case XmlWhitespace or XmlSignificantWhitespace or XmlComment:
                        break;

                    case XmlText text when string.IsNullOrWhiteSpace(text.Value):
                        break;

                    // Non-blank text, CDATA, processing instructions and any other node kind count
                    // as content.
                    default:
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the <c>InclusiveNamespaces</c> prefix list of a canonicalization
    /// method, or null when the method has none.
    /// </summary>
    public static string? InclusivePrefixes(XmlElement method)
    {
        // The first InclusiveNamespaces child wins, and later ones are ignored.
        foreach (XmlElement element in XmlDsig.Elements(method))
        {
            if (element.LocalName == "InclusiveNamespaces" && element.NamespaceURI == "http://www.w3.org/2001/10/xml-exc-c14n#")
            {
                // An InclusiveNamespaces element without PrefixList yields an empty string, not
                // null.
                return element.GetAttribute("PrefixList");
            }
        }

        return null;

    }

    /// <summary>
    /// Resolves a same-document fragment to the element it names. A missing
    /// or ambiguous identifier makes the whole signature unverifiable.
    /// </summary>
    public static XmlElement FindById(XmlDocument document, string id)
    {
        XmlElement? found = null;
        foreach (XmlElement element in document.GetElementsByTagName("*"))
        {
            // The scan covers every element instead of stopping at the first match, so an
            // identifier used twice anywhere is rejected rather than resolved to one of them.
            if (XmlDsig.IdOf(element) == id)
            {
                if (found is not null)
                {
                    throw new XmlReferenceException("More than one element has the identifier \"" + id + "\".");
                }

                found = element;
            }
        }

        return found ?? throw new XmlReferenceException("No element has the identifier \"" + id + "\".");
    }

    /// <summary>
    /// Turns the expression of an <c>XPath</c> transform into a node test.
    /// The two forms found in published invoice XML are supported: the UBL 2.1
    /// mechanism that removes the innermost <c>sig:UBLDocumentSignatures</c>
    /// that encloses the signature, and a union of
    /// <c>not(ancestor-or-self::q)</c> tests.
    /// </summary>
    private static Func<XmlElement, bool> XPathFilter(XmlElement transform)
    {
        XmlElement expression = XmlDsig.Child(transform, "http://www.w3.org/2000/09/xmldsig#", "XPath")
            ?? throw new XmlReferenceException("The XPath transform has no expression.");

        // The UBL form is tried first on the trimmed text. Anything else must be the not(...)
        // form.
        Match ubl = UblSignatureFilter().Match(expression.InnerText.Trim());
        if (ubl.Success)
        {
            return UblContainerFilter(expression, ubl);
        }

        List<(string Namespace, string LocalName)> names = [];
        // Each test is a not(ancestor-or-self::q) joined by "and", so a node survives only outside
        // every named element, and matching any one name removes it. An empty expression yields no
        // names and removes nothing.
        foreach (string test in expression.InnerText.Split(" and ",
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            Match match = AncestorOrSelf().Match(test);
            if (!match.Success)
            {
                throw new XmlReferenceException(
                    "The XPath filter \"" + expression.InnerText.Trim() + "\" is not supported.", unsupported: true);
            }

            string prefix = match.Groups["prefix"].Value;
            // Prefixes resolve against the declarations in scope at the XPath element, not at the
            // signed element.
            string? ns = expression.GetNamespaceOfPrefix(prefix);
            if (string.IsNullOrEmpty(ns))
            {
                throw new XmlReferenceException("The XPath filter uses the undeclared prefix \"" + prefix + "\".");
            }

            names.Add((ns, match.Groups["local"].Value));
        }

        return e => names.Any(n => e.LocalName == n.LocalName && e.NamespaceURI == n.Namespace);
    }

    /// <summary>
    /// The UBL 2.1 filter: the innermost <c>sig:UBLDocumentSignatures</c>
    /// enclosing the signature is left out of the document octets.
    /// </summary>
    private static Func<XmlElement, bool> UblContainerFilter(XmlElement expression, Match match)
    {
        // The three prefixes may differ, but each must be bound to the UBL signature components
        // namespace in scope at the XPath element.
        foreach (string prefix in new[] { "p1", "p2", "p3" })
        {
            string declared = match.Groups[prefix].Value;
            string? ns = expression.GetNamespaceOfPrefix(declared);
            if (string.IsNullOrEmpty(ns))
            {
                throw new XmlReferenceException("The XPath filter uses the undeclared prefix \"" + declared + "\".");
            }

            if (ns != UblSignatureComponents)
            {
                throw new XmlReferenceException(
                    "The XPath filter \"" + expression.InnerText.Trim() + "\" is not supported.", unsupported: true);
            }
        }

        // The container is the innermost UBLDocumentSignatures element
        // enclosing the signature.
        XmlElement? container = null;
        // The walk starts above the XPath element, so the first match on the way up is the
        // innermost container. Any other UBLDocumentSignatures element stays in the octets.
        for (XmlNode? node = expression.ParentNode; node is not null; node = node.ParentNode)
        {
            if (node is XmlElement element
                && element.LocalName == "UBLDocumentSignatures"
                && element.NamespaceURI == UblSignatureComponents)
            {
                container = element;
                break;
            }
        }

        if (container is not null)
        {
            return e => e == container;
        }

        throw new XmlReferenceException(
            "The UBL 2.1 XPath filter is used by a signature outside a sig:UBLDocumentSignatures.");
    }

    [GeneratedRegex(
        "^count\\(\\s*ancestor-or-self::(?<p1>[A-Za-z_][\\w.\\-]*):UBLDocumentSignatures\\s*"
        + "\\|\\s*here\\(\\s*\\)\\s*/\\s*ancestor::(?<p2>[A-Za-z_][\\w.\\-]*):UBLDocumentSignatures\\s*\\[\\s*1\\s*\\]\\s*\\)"
        + "\\s*>\\s*count\\(\\s*ancestor-or-self::(?<p3>[A-Za-z_][\\w.\\-]*):UBLDocumentSignatures\\s*\\)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex UblSignatureFilter();

    /// <summary>
    /// The identifier must be quoted and the whole URI must match, so #xpointer(id(x)) without
    /// quotes is rejected.
    /// </summary>
    [GeneratedRegex("^#xpointer\\(id\\(['\"](?<id>[^'\"]+)['\"]\\)\\)$", RegexOptions.CultureInvariant)]
    private static partial Regex XPointerId();

    [GeneratedRegex("^not\\(\\s*(//)?\\s*ancestor-or-self::(?<prefix>[A-Za-z_][\\w.\\-]*):(?<local>[A-Za-z_][\\w.\\-]*)\\s*\\)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex AncestorOrSelf();
}
