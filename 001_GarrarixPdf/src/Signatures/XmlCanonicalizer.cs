/*
 * Turns an XML document or element into canonical UTF-8 bytes, either returned as one array or fed
 * into an incremental hash. Canonicalize and Hash each build a C14NOutput, hand it with the method
 * and an optional exclusion predicate to a fresh Writer, and flush it. The Writer walks the tree
 * recursively, giving each child the namespaces in scope and those its output ancestors already
 * rendered, and sends every piece of text through C14NOutput. Each write is charged against a
 * per-thread character budget that LimitTo installs and its returned scope restores on disposal,
 * so the scope must be open before canonicalizing for the limit to apply. XmlBase resolves
 * xml:base values for the 1.1 inclusive form.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Garrarix.Pdf.Signatures;

// Canonicalizes a document or an element in document order:
// - exclusive: named prefixes from the element, from every attribute and from the
//   inclusive list; a namespace is written when it differs from the one the nearest
//   output ancestor rendered;
// - inclusive: the in-scope namespace declarations not already rendered with the
//   same value, with an empty value omitted at the apex;
// - in both: text nodes with &, <, > and #xD escaped; attributes with &, <, ", #x9,
//   #xA and #xD escaped; processing instructions as `<?target data?>` with a space
//   after the target only when data exists; comments when asked for;
// - inclusive: xml: attributes inherited from outside the apex's subtree are copied
//   onto the apex; under 1.1 only xml:lang and xml:space, xml:base being joined by
//   RFC 3986 instead.
internal static class XmlCanonicalizer
{
    /// <summary>
    /// The namespace of xmlns declarations; attributes in it are declarations, not content.
    /// </summary>
    private const string XmlnsUri = "http://www.w3.org/2000/xmlns/";
    /// <summary>
    /// The namespace bound to the reserved xml prefix, which carries xml:lang, xml:space and
    /// xml:base.
    /// </summary>
    private const string XmlUri = "http://www.w3.org/XML/1998/namespace";

    // The number of characters canonicalization may still write in the current scope,
    // kept per thread.
    [ThreadStatic]
    private static StrongBox<long>? _budget;

    /// <summary>
    /// True only while a LimitTo scope is active on the calling thread.
    /// </summary>
    public static bool HasBudget => _budget is not null;

    /// <summary>
    /// Limits canonicalization to a number of characters for the rest of the scope.
    /// </summary>
    public static IDisposable LimitTo(long characters)
    {
        // The outer limit is saved so nested scopes unwind in order; while the inner box is
        // installed, characters are charged only to it and the outer remaining count stays
        // untouched.
        var previous = _budget;
        _budget = new StrongBox<long>(characters);
        // Disposing the returned scope puts the saved limit back, or removes the limit when none
        // was active before.
        return new BudgetScope(previous);
    }

    private static void Spend(int characters)
    {
        // Without an active scope nothing is counted and output is unlimited.
        if (_budget is { } box)
        {
            // Example: with a limit of 10, writing 6 then 5 characters leaves -1, and the second
            // write throws before its text is buffered.
            box.Value -= characters;
            if (box.Value < 0)
                throw new XmlReferenceException("Limit: The signature check canonicalized more than its budget of characters for this document.", true);
        }
    }

    /// <summary>
    /// Returns the whole canonical form as bytes; the excluded predicate drops any element for
    /// which it returns true, together with its subtree.
    /// </summary>
    public static byte[] Canonicalize(XmlNode apex, XmlC14N method, Func<XmlElement, bool>? excluded = null)
    {
        // A null hash makes the output collect bytes in memory instead of hashing them.
        using var output = new C14NOutput(hash: null);
        Write(apex, method, excluded, output);
        return output.ToArray();
    }

    /// <summary>
    /// Hashes the canonical form while it is produced, so the encoded bytes are never held
    /// together.
    /// </summary>
    public static byte[] Hash(XmlNode apex, XmlC14N method, HashAlgorithmName hash,
        Func<XmlElement, bool>? excluded = null)
    {
        using var incremental = IncrementalHash.CreateHash(hash);
        using (var output = new C14NOutput(incremental))
        {
            Write(apex, method, excluded, output);
            // Buffered characters must be encoded before the hash is read, or the tail of the
            // output would be missing from the digest.
            output.Flush();
            return incremental.GetHashAndReset();
        }
    }

    /// <summary>
    /// Shared by both entry points: a document writes its top-level nodes, while an element starts
    /// as the apex with its ancestors' namespaces in scope.
    /// </summary>
    private static void Write(XmlNode apex, XmlC14N method, Func<XmlElement, bool>? excluded, C14NOutput output)
    {
        var writer = new Writer(method, excluded, output);
        if (apex is XmlDocument document)
        {
            writer.WriteDocument(document);
        }
        else if (apex is XmlElement element)
        {
            writer.WriteApex(element);
        }
        else
        {
            throw new ArgumentException("Only a document or an element can be canonicalized.", nameof(apex));
        }
        // Encodes whatever is left in the character buffer and ends the encoder's state.
        output.Flush();
    }

    // Serializes straight to UTF-8 and, when asked, hashes as it goes so a signing
    // partition of several megabytes never joins one big string and one big byte array.
    private sealed class C14NOutput : IDisposable
    {
        /// <summary>
        /// Null when bytes go to _collected instead; the constructor sets exactly one of the two.
        /// </summary>
        private IncrementalHash? _hash;
        private readonly Encoder _encoder;
        /// <summary>
        /// Characters wait here until 4096 are buffered or a flush is asked for, then are encoded
        /// in one call.
        /// </summary>
        private readonly char[] _chars = new char[4096];
        /// <summary>
        /// Room for 4096 characters at three bytes each plus slack, 12296 bytes, so one GetBytes
        /// call on a full buffer always fits.
        /// </summary>
        private readonly byte[] _bytes = new byte[3 * 4096 + 8];
        private readonly MemoryStream? _collected;
        private int _count;

        public C14NOutput(IncrementalHash? hash)
        {
            _hash = hash;
            // No byte order mark is written; an unpaired surrogate in the text makes encoding
            // throw rather than be replaced.
            _encoder = new UTF8Encoding(false, throwOnInvalidBytes: true).GetEncoder();
            _collected = _hash is null ? new MemoryStream() : null;
        }

        public void Write(string text) => Write(text.AsSpan());

        public void Write(ReadOnlySpan<char> text)
        {
            // The budget is charged in UTF-16 characters, not encoded bytes, and before anything
            // is buffered.
            XmlCanonicalizer.Spend(text.Length);
            while (!text.IsEmpty)
            {
                var free = _chars.Length - _count;
                // A full buffer is encoded and emptied before the rest is copied; a
                // 10000-character string goes out as 4096 and 4096, leaving 1808 characters
                // buffered.
                if (free == 0)
                {
                    Encode(flush: false);
                    continue;
                }
                var take = Math.Min(free, text.Length);
                text[..take].CopyTo(_chars.AsSpan(_count));
                _count += take;
                text = text[take..];
            }
        }

        public void Flush() => Encode(flush: true);

        public byte[] ToArray()
        {
            // Flushing first makes sure the final encoded bytes reach the stream before it is
            // copied out.
            Flush();
            // Only valid when the output was built without a hash.
            return _collected!.ToArray();
        }

        private void Encode(bool flush)
        {
            // One decoded character produces at most three UTF-8 bytes; holding that
            // margin means the encoder always makes progress.
            var written = _encoder.GetBytes(_chars.AsSpan(0, _count), _bytes, flush);
            // When not flushing, the encoder keeps a split surrogate pair internally, so the
            // character buffer can always be refilled from the start.
            _count = 0;
            if (written == 0) return;
            if (_hash is not null)
                _hash.AppendData(_bytes, 0, written);
            else
                _collected!.Write(_bytes, 0, written);
        }

        /// <summary>
        /// The hash belongs to the caller, who disposes it.
        /// </summary>
        public void Dispose() => _collected?.Dispose();
    }

    private sealed class Writer
    {
        private readonly XmlC14N _method;
        private readonly Func<XmlElement, bool>? _excluded;
        private readonly C14NOutput _output;
        /// <summary>
        /// Exclusive10 selects the visibly-utilized namespace rules; every other kind takes the
        /// inclusive path.
        /// </summary>
        private readonly bool _exclusive;
        private readonly HashSet<string> _inclusivePrefixes;

        public Writer(XmlC14N method, Func<XmlElement, bool>? excluded, C14NOutput output)
        {
            _method = method;
            _excluded = excluded;
            _output = output;
            _exclusive = _method.Kind == XmlC14NKind.Exclusive10;
            // The token #default in the inclusive prefix list stands for the default namespace,
            // stored as the empty prefix.
            _inclusivePrefixes = new HashSet<string>(
                _method.InclusivePrefixes.Select(p => p == "#default" ? string.Empty : p),
                StringComparer.Ordinal);
        }

        public void WriteDocument(XmlDocument document)
        {
            // Nodes outside the root element are followed by a line feed before it and
            // preceded by one after it.
            var before = false;
            // Children that are neither elements, processing instructions nor allowed comments,
            // such as the XML declaration, a document type or whitespace, match no case and are
            // dropped.
            foreach (XmlNode node in document.ChildNodes)
            {
                switch (node)
                {
                    case XmlElement element:
                        // The root is not treated as an apex, so it reads only its own
                        // declarations and starts with nothing rendered.
                        if (_excluded?.Invoke(element) != true)
                            WriteElement(element, InScope(element, false), new Dictionary<string, string>(), apex: false);
                        // Set even when the root is excluded, so later nodes still count as coming
                        // after it.
                        before = true;
                        break;

                    case XmlProcessingInstruction pi:
                        if (before) _output.Write("\n");
                        WriteProcessingInstruction(pi);
                        if (!before) _output.Write("\n");
                        break;

                    // Comments are left out entirely unless the method includes them.
                    case XmlComment comment when _method.WithComments:
                        if (before) _output.Write("\n");
                        WriteComment(comment);
                        if (!before) _output.Write("\n");
                        break;
                }
            }
        }

        public void WriteApex(XmlElement element)
        {
            // An excluded apex produces no output at all.
            if (_excluded?.Invoke(element) == true) return;
            // The apex takes declarations from all its ancestors, since its output has no ancestor
            // that rendered them.
            var scope = InScope(element, inherited: true);
            WriteElement(element, scope, new Dictionary<string, string>(StringComparer.Ordinal), apex: true);
        }

        /// <summary>
        /// The namespace declarations in effect at an element, from the element outward
        /// when inherited, the nearest declaration of a prefix winning.
        /// </summary>
        private static Dictionary<string, string> InScope(XmlElement element, bool inherited)
        {
            var scope = new Dictionary<string, string>(StringComparer.Ordinal);
            XmlNode? node = element;
            while (node is XmlElement current)
            {
                foreach (XmlAttribute attribute in current.Attributes)
                {
                    if (attribute.NamespaceURI != XmlnsUri) continue;
                    // xmlns="" has no prefix and is recorded as the default with an empty value,
                    // which hides any outer default.
                    var prefix = attribute.Prefix.Length == 0 ? string.Empty : attribute.LocalName;
                    // TryAdd keeps the first value seen while walking outward: xmlns:a="urn:1" on
                    // the element beats xmlns:a="urn:2" on its parent.
                    scope.TryAdd(prefix, attribute.Value);
                }
                // Without inheritance only the element's own declarations are read.
                node = inherited ? current.ParentNode : null;
            }
            // The xml prefix is predeclared and is never written as a declaration.
            scope.Remove("xml");
            return scope;
        }

        private void WriteElement(XmlElement element, Dictionary<string, string> inScope,
            Dictionary<string, string> rendered, bool apex)
        {
            // The namespace declarations for this start tag, gathered by mode and then sorted.
            var declarations = new List<(string Prefix, string Uri)>();
            Dictionary<string, string> stillRendered;

            if (_exclusive)
            {
                // A copy, so what this element declares reaches its descendants without changing
                // the map its siblings receive.
                stillRendered = new Dictionary<string, string>(rendered, StringComparer.Ordinal);
                // The element's own prefix, empty for an unprefixed name, is always visibly
                // utilized.
                var visible = new HashSet<string>(StringComparer.Ordinal) { element.Prefix };
                foreach (XmlAttribute attribute in element.Attributes)
                {
                    // Namespace declarations and the xml prefix are never visibly
                    // utilized; every other prefix of an attribute name is.
                    if (attribute.NamespaceURI != XmlnsUri && attribute.Prefix.Length > 0 && attribute.Prefix != "xml")
                        visible.Add(attribute.Prefix);
                }
                // Prefixes on the inclusive list count only when a declaration for them is in
                // scope.
                foreach (var prefix in _inclusivePrefixes)
                {
                    if (inScope.ContainsKey(prefix)) visible.Add(prefix);
                }

                // Exclusive example: an unprefixed parent with default urn:d writes xmlns="urn:d";
                // a child that undeclares it has an empty default while urn:d was rendered, so it
                // writes xmlns="".
                foreach (var prefix in visible)
                {
                    // A namespace is rendered when its value differs from the one the
                    // nearest output ancestor rendered.
                    var uri = inScope.GetValueOrDefault(prefix, string.Empty);
                    var previous = rendered.GetValueOrDefault(prefix, string.Empty);
                    var differs = uri != previous || (uri.Length > 0 && !rendered.ContainsKey(prefix));
                    if (!differs) continue;
                    // A prefix cannot be bound to the empty namespace.
                    if (prefix.Length > 0 && uri.Length == 0) continue;
                    declarations.Add((prefix, uri));
                    // Recorded so that descendants do not repeat the same declaration.
                    stillRendered[prefix] = uri;
                }
            }
            else
            {
                // Inclusive: every in-scope declaration not already rendered with the
                // same value; at the apex an empty value is omitted.
                stillRendered = inScope;
                // stillRendered is the same map as inScope, so children compare against everything
                // in scope here, whether or not it was written.
                foreach (var (prefix, uri) in inScope)
                {
                    // Nothing was rendered before the apex, so each non-empty declaration is
                    // written.
                    if (apex)
                    {
                        if (uri.Length > 0) declarations.Add((prefix, uri));
                        continue;
                    }
                    // A prefix already rendered is written again only if its value changed; a
                    // prefix not yet rendered only if its value is non-empty.
                    if (rendered.TryGetValue(prefix, out var previous) ? previous != uri : uri.Length > 0)
                    {
                        // A prefixed binding that changed to an empty value is not written,
                        // because only the default can be undeclared.
                        if (prefix.Length == 0 || uri.Length > 0) declarations.Add((prefix, uri));
                    }
                }
                // A child that undeclares the default while an ancestor rendered a
                // non-empty one writes the empty declaration.
                if (!apex && !inScope.ContainsKey(string.Empty)
                    && rendered.TryGetValue(string.Empty, out var inheritedDefault) && inheritedDefault.Length > 0)
                    declarations.Add((string.Empty, string.Empty));
            }

            // Ordinal order puts the default declaration, with its empty prefix, ahead of every
            // prefixed one.
            declarations.Sort((a, b) => string.CompareOrdinal(a.Prefix, b.Prefix));

            var attributes = new List<XmlAttribute>();
            foreach (XmlAttribute attribute in element.Attributes)
            {
                // Declarations were handled above; only ordinary attributes are sorted and written
                // below.
                if (attribute.NamespaceURI != XmlnsUri) attributes.Add(attribute);
            }
            // Inherited xml: attributes are copied only in the inclusive modes and only onto the
            // apex.
            if (apex && !_exclusive)
            {
                AddInheritedXmlAttributes(element, attributes);
            }
            // Unqualified attributes have an empty namespace URI and so come before all qualified
            // ones; ties break on local name, never on prefix.
            attributes.Sort((a, b) =>
            {
                var byUri = string.CompareOrdinal(a.NamespaceURI, b.NamespaceURI);
                return byUri != 0 ? byUri : string.CompareOrdinal(a.LocalName, b.LocalName);
            });

            _output.Write("<");
            // The qualified name is written as it stands, prefix included.
            _output.Write(element.Name);
            foreach (var (prefix, uri) in declarations)
            {
                _output.Write(prefix.Length == 0 ? " xmlns=\"" : " xmlns:");
                if (prefix.Length > 0)
                {
                    _output.Write(prefix);
                    _output.Write("=\"");
                }
                // Namespace URIs go through the same escaping as attribute values.
                WriteAttributeValue(uri);
                _output.Write("\"");
            }
            foreach (var attribute in attributes)
            {
                _output.Write(" ");
                _output.Write(attribute.Name);
                _output.Write("=\"");
                WriteAttributeValue(attribute.Value!);
                _output.Write("\"");
            }
            _output.Write(">");

            foreach (XmlNode node in element.ChildNodes)
            {
                switch (node)
                {
                    // An excluded child matches no case, so its whole subtree, text included, is
                    // left out.
                    case XmlElement child when _excluded?.Invoke(child) != true:
                        WriteElement(child, ChildScope(child, inScope), stillRendered, apex: false);
                        break;

                    // CDATA sections are written as escaped text, without their delimiters.
                    case XmlText or XmlCDataSection or XmlWhitespace or XmlSignificantWhitespace:
                        WriteText(node.Value ?? string.Empty);
                        break;

                    case XmlProcessingInstruction pi:
                        WriteProcessingInstruction(pi);
                        break;

                    case XmlComment comment when _method.WithComments:
                        WriteComment(comment);
                        break;
                }
            }

            // An element without children still gets a separate end tag; the empty-element form is
            // never produced.
            _output.Write("</");
            _output.Write(element.Name);
            _output.Write(">");
        }

        /// <summary>
        /// Copies the xml: attributes of the ancestors onto the apex; under version 1.1
        /// only xml:lang and xml:space, xml:base being joined instead.
        /// A declaration on the element itself wins over an inherited one.
        /// </summary>
        private void AddInheritedXmlAttributes(XmlElement element, List<XmlAttribute> attributes)
        {
            // The element's own xml: attributes block inherited ones with the same local name.
            var declared = new HashSet<string>(StringComparer.Ordinal);
            foreach (XmlAttribute attribute in attributes)
            {
                if (attribute.NamespaceURI == XmlUri) declared.Add(attribute.LocalName);
            }
            // Walking outward, the first ancestor that supplies a name wins and blocks farther
            // ones.
            for (XmlNode? node = element.ParentNode; node is XmlElement ancestor; node = ancestor.ParentNode)
            {
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    if (attribute.NamespaceURI != XmlUri) continue;
                    if (declared.Contains(attribute.LocalName)) continue;
                    // Under 1.1, ancestor xml:base and any xml: attribute other than lang and
                    // space are not copied.
                    if (_method.Kind == XmlC14NKind.Inclusive11 && attribute.LocalName is not ("lang" or "space")) continue;
                    declared.Add(attribute.LocalName);
                    // The ancestor's own attribute object is listed; it is only read, never moved.
                    attributes.Add(attribute);
                }
            }
            // Under 1.1 the xml:base values on the path are joined, outermost first, and
            // replace any other xml:base.
            if (_method.Kind != XmlC14NKind.Inclusive11) return;
            var joined = JoinedBase(element);
            if (joined is null) return;
            // The element's own xml:base is dropped in favour of the joined value.
            attributes.RemoveAll(attribute => attribute.NamespaceURI == XmlUri && attribute.LocalName == "base");
            // The replacement is created by the owner document but not attached to any element; it
            // only supplies the name and value written later.
            var replacement = element.OwnerDocument!.CreateAttribute("xml", "base", XmlUri);
            replacement.Value = joined;
            attributes.Add(replacement);
        }

        /// <summary>
        /// The element's xml:base with every ancestor's joined in, or null when no
        /// ancestor declares one.
        /// </summary>
        private static string? JoinedBase(XmlElement element)
        {
            // Collected innermost first.
            var bases = new List<string>();
            var anyAncestor = false;
            for (XmlNode? node = element; node is XmlElement current; node = current.ParentNode)
            {
                var attribute = current.GetAttributeNode("base", XmlUri);
                if (attribute is null) continue;
                bases.Add(attribute.Value!);
                // The element's own xml:base alone does not count; without an ancestor value the
                // caller keeps the element's attribute unchanged.
                anyAncestor |= !ReferenceEquals(current, element);
            }
            if (!anyAncestor) return null;
            // Reversing puts the outermost value first, so each inner one resolves against the
            // result so far.
            bases.Reverse();
            var joined = bases[0];
            for (var i = 1; i < bases.Count; i++) joined = XmlBase.Join(joined, bases[i]);
            return joined;
        }

        private static Dictionary<string, string> ChildScope(XmlElement child, Dictionary<string, string> parent)
        {
            // The parent map is shared and copied only when the child declares something, so
            // elements without declarations allocate nothing.
            Dictionary<string, string>? scope = null;
            foreach (XmlAttribute attribute in child.Attributes)
            {
                if (attribute.NamespaceURI != XmlnsUri) continue;
                var prefix = attribute.Prefix.Length == 0 ? string.Empty : attribute.LocalName;
                // A declaration of the xml prefix is ignored, as InScope drops it too.
                if (prefix == "xml") continue;
                scope ??= new Dictionary<string, string>(parent, StringComparer.Ordinal);
                if (prefix.Length == 0 && attribute.Value!.Length == 0)
                {
                    // xmlns="" undeclares the default namespace for the subtree, which is
                    // not the same as declaring the empty default.
                    scope.Remove(string.Empty);
                }
                else
                {
                    scope[prefix] = attribute.Value!;
                }
            }
            return scope ?? parent;
        }

        private void WriteText(string text)
        {
            // Runs of ordinary characters are written as slices between escapes: "a<b" is written
            // as a, then &lt;, then b.
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                // A literal carriage return becomes a character reference; '>' is escaped in text
                // but not in attribute values.
                var replacement = text[i] switch
                {
                    '&' => "&amp;",
                    '<' => "&lt;",
                    '>' => "&gt;",
                    '\r' => "&#xD;",
                    _ => null,
                };
                if (replacement is null) continue;
                _output.Write(text.AsSpan(start, i - start));
                _output.Write(replacement);
                start = i + 1;
            }
            _output.Write(text.AsSpan(start));
        }

        private void WriteAttributeValue(string value)
        {
            var start = 0;
            for (var i = 0; i < value.Length; i++)
            {
                // Quote, tab, line feed and carriage return are escaped so the value survives
                // attribute-value normalization when parsed again.
                var replacement = value[i] switch
                {
                    '&' => "&amp;",
                    '<' => "&lt;",
                    '"' => "&quot;",
                    '\t' => "&#x9;",
                    '\n' => "&#xA;",
                    '\r' => "&#xD;",
                    _ => null,
                };
                if (replacement is null) continue;
                _output.Write(value.AsSpan(start, i - start));
                _output.Write(replacement);
                start = i + 1;
            }
            _output.Write(value.AsSpan(start));
        }

        private void WriteProcessingInstruction(XmlProcessingInstruction pi)
        {
            _output.Write("<?");
            _output.Write(pi.Target);
            // Target and data are written without any escaping.
            if (!string.IsNullOrEmpty(pi.Data))
            {
                _output.Write(" ");
                _output.Write(pi.Data);
            }
            _output.Write("?>");
        }

        private void WriteComment(XmlComment comment)
        {
            _output.Write("<!--");
            // A null value is written as an empty comment body.
            _output.Write(comment.Value ?? string.Empty);
            _output.Write("-->");
        }
    }

    /// <summary>
    /// xml:base resolution by RFC 3986 section 5.2.
    /// </summary>
    internal static class XmlBase
    {
        /// <summary>Joins a reference onto a base the way RFC 3986 section 5.2.2 does.</summary>
        public static string Join(string baseUri, string reference)
        {
            // A reference with its own scheme ignores the base, apart from dot removal.
            var r = Parse(reference);
            if (r.Scheme is not null)
                return Compose(r.Scheme, r.Authority, RemoveDots(r.Path), r.Query, r.Fragment);
            var b = Parse(baseUri);
            // A network-path reference keeps only the base's scheme.
            if (r.Authority is not null)
                return Compose(b.Scheme, r.Authority, RemoveDots(r.Path), r.Query, r.Fragment);
            if (r.Path.Length == 0)
                return Compose(b.Scheme, b.Authority, b.Path, r.Query ?? b.Query, r.Fragment);
            var path = r.Path.StartsWith('/') ? r.Path : Merge(b, r.Path);
            return Compose(b.Scheme, b.Authority, RemoveDots(path), r.Query, r.Fragment);
        }

        private static string Merge(Parts b, string path)
        {
            if (b.Authority is not null && b.Path.Length == 0) return "/" + path;
            var slash = b.Path.LastIndexOf('/');
            // Everything after the last slash of the base path is replaced; with no slash the
            // reference path stands alone.
            return slash < 0 ? path : b.Path[..(slash + 1)] + path;
        }

        private static string RemoveDots(string path)
        {
            var absolute = path.StartsWith('/');
            // Split keeps empty segments, so a trailing slash survives as a final empty segment.
            var segments = path.Split('/');
            var output = new List<string>();
            // An absolute path begins with an empty segment before its first slash, which is
            // skipped here and restored when joining.
            for (var i = absolute ? 1 : 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                var last = i == segments.Length - 1;
                switch (segment)
                {
                    // '.' drops out; as the last segment it leaves a trailing slash, so /a/.
                    // becomes /a/.
                    case ".":
                        if (last) output.Add(string.Empty);
                        break;
                    case "..":
                        // '..' removes the previous segment unless that segment is itself a kept
                        // '..'.
                        if (output.Count > 0 && output[^1] != "..") output.RemoveAt(output.Count - 1);
                        else if (!absolute)
                        {
                            // A relative path cannot climb above its start, so the '..' is kept:
                            // a/../.. becomes ...
                            output.Add("..");
                            continue;
                        }
                        // At the root of an absolute path '..' is dropped, so /.. becomes /.
                        if (last) output.Add(string.Empty);
                        break;
                    default:
                        output.Add(segment);
                        break;
                }
            }
            return (absolute ? "/" : string.Empty) + string.Join('/', output);
        }

        private static string Compose(string? scheme, string? authority, string path, string? query, string? fragment)
        {
            var result = new StringBuilder();
            // Null and empty parts differ: an empty query still writes '?', keeping x? distinct
            // from x.
            if (scheme is not null) result.Append(scheme).Append(':');
            if (authority is not null) result.Append("//").Append(authority);
            result.Append(path);
            if (query is not null) result.Append('?').Append(query);
            if (fragment is not null) result.Append('#').Append(fragment);
            return result.ToString();
        }

        private static Parts Parse(string value)
        {
            string? fragment = null, query = null, scheme = null, authority = null;
            // The fragment is cut first, so a '?' inside it does not start a query.
            var fragmentAt = value.IndexOf('#');
            if (fragmentAt >= 0)
            {
                fragment = value[(fragmentAt + 1)..];
                value = value[..fragmentAt];
            }
            var queryAt = value.IndexOf('?');
            if (queryAt >= 0)
            {
                query = value[(queryAt + 1)..];
                value = value[..queryAt];
            }
            // A scheme precedes any colon that comes before the first slash; "a/b:c"
            // has none, so the reference is relative.
            var colon = value.IndexOf(':');
            if (colon > 0)
            {
                // Question marks and number signs were already cut away, so only a slash can end
                // the scheme here.
                var firstSlash = value.IndexOfAny(new[] { '/', '?', '#' });
                if (firstSlash < 0 || colon < firstSlash)
                {
                    var candidate = value.AsSpan(0, colon);
                    // A candidate that does not start with a letter, like 1a in 1a:b, leaves the
                    // colon in the path.
                    if (IsScheme(candidate))
                    {
                        scheme = value[..colon];
                        value = value[(colon + 1)..];
                    }
                }
            }
            // Example: //host/p gives authority host and path /p, while //host alone gives an
            // empty path.
            if (value.StartsWith("//", StringComparison.Ordinal))
            {
                var slash = value.IndexOf('/', 2);
                authority = slash < 0 ? value[2..] : value[2..slash];
                value = slash < 0 ? string.Empty : value[slash..];
            }
            return new Parts(scheme, authority, value, query, fragment);
        }

        private static bool IsScheme(ReadOnlySpan<char> value)
        {
            if (value.IsEmpty || !char.IsAsciiLetter(value[0])) return false;
            foreach (var c in value)
            {
                if (!(char.IsAsciiLetterOrDigit(c) || c == '+' || c == '-' || c == '.')) return false;
            }
            return true;
        }

        /// <summary>
        /// Null parts were absent from the input; empty ones were present but empty.
        /// </summary>
        private readonly record struct Parts(string? Scheme, string? Authority, string Path, string? Query, string? Fragment);
    }

    private sealed class BudgetScope : IDisposable
    {
        private StrongBox<long>? _previous;
        public BudgetScope(StrongBox<long>? previous) => _previous = previous;
        /// <summary>
        /// Restores the limit that was active when LimitTo was called on this thread.
        /// </summary>
        public void Dispose() => _budget = _previous;
    }
}
