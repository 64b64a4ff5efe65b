using System.Formats.Asn1;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The RFC 5280 path rules a validator must enforce while building the chain.
/// </summary>
[UnsupportedOSPlatform("browser")]
internal static partial class CertificatePathRules
{
    private const string KeyUsageOid = "2.5.29.15";
    private const string SubjectAltNameOid = "2.5.29.17";
    private const string BasicConstraintsOid = "2.5.29.19";
    private const string NameConstraintsOid = "2.5.29.30";
    private const string EmailAddressOid = "1.2.840.113549.1.9.1";

    /// <summary>
    /// Ordinal match on the dotted OID text. An OID listed here is never reported by
    /// UnknownCriticalExtension, even when critical.
    /// </summary>
    private static readonly HashSet<string> KnownExtensions = new(StringComparer.Ordinal)
    {
        "2.5.29.9", "2.5.29.14", "2.5.29.15", "2.5.29.16", SubjectAltNameOid,
        "2.5.29.18", BasicConstraintsOid, NameConstraintsOid, "2.5.29.31",
        "2.5.29.32", "2.5.29.33", "2.5.29.35", "2.5.29.36", "2.5.29.37",
        "2.5.29.46", "2.5.29.54", "1.3.6.1.5.5.7.1.1", "1.3.6.1.5.5.7.1.3",
        "1.3.6.1.5.5.7.1.11", "1.3.6.1.5.5.7.48.1.5"
    };

    /// <summary>
    /// The violations of one path.
    /// </summary>
    public static List<string> Check(
        IReadOnlyList<X509Certificate2> path,
        bool signer) => Check(path, signer, (IReadOnlyList<string>?)null, out _);

    /// <summary>
    /// A certificate is self-issued when its subject and issuer names match.
    /// The byte comparison settles the common case; otherwise the two are
    /// compared by value, per RDN.
    /// </summary>
    public static bool IsSelfIssued(X509Certificate2 certificate)
    {
        // A byte-identical subject and issuer is self-issued at once. Otherwise both names are
        // split into RDNs and compared in order by value, so encodings that differ only in string
        // type or spacing still count as self-issued.
        var subject = certificate.SubjectName.RawData;
        var issuer = certificate.IssuerName.RawData;
        if (subject.AsSpan().SequenceEqual(issuer)) return true;
        // A name that cannot be parsed as DER is treated as not self-issued instead of throwing.
        try { return NamesEqual(Rdns(subject), Rdns(issuer)); }
        catch (AsnContentException) { return false; }
    }

    /// <summary>
    /// The first unrecognized critical extension, if any — RFC 5280 §4.2
    /// requires rejecting a certificate with one.
    /// </summary>
    public static string? UnknownCriticalExtension(X509Certificate2 certificate)
    {
        // A critical extension without an OID also counts as unrecognized and is reported as "(no
        // OID)". Only the first one, in collection order, is returned.
        var unknown = certificate.Extensions.Cast<X509Extension>()
            .Where(e => e.Critical &&
                (e.Oid?.Value is not { } oid || !KnownExtensions.Contains(oid))).ToList();
        if (unknown.Count > 0)
        {
            return unknown[0].Oid?.Value ?? "(no OID)";
        }
        return null;
    }

    private static bool NamesEqual(List<byte[]> left, List<byte[]> right)
    {
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
            if (!RdnEquals(left[i], right[i])) return false;
        return true;
    }

    // RFC 5280 §7.1 compares names attribute by attribute, ignoring order.
    // A relative distinguished name is a SET whose members may list their
    // types OIDs and their values in any order; the raw bytes differ, the
    // names do not (RFC 4517 §4.2.2).
    private static bool RdnEquals(byte[] left, byte[] right)
    {
        if (left.AsSpan().SequenceEqual(right)) return true;
        List<(string, byte[])> a, b;
        try { a = Attributes(left); b = Attributes(right); }
        catch (AsnContentException) { return false; }
        if (a.Count != b.Count) return false;
        // Each attribute of the right side can be claimed only once. Together with the equal
        // counts, this pairs the attributes one to one, so {CN=a, CN=a} does not equal {CN=a,
        // CN=b}.
        var used = new bool[b.Count];
        foreach (var (type, value) in a)
        {
            var match = false;
            for (var i = 0; i < b.Count; i++)
            {
                // Types are compared as dotted OID strings, ordinally.
                if (used[i] || b[i].Item1 != type) continue;
                if (!ValuesEqual(value, b[i].Item2)) continue;
                used[i] = true;
                match = true;
                break;
            }
            if (!match) return false;
        }
        return true;
    }

    private static List<(string Type, byte[] Encoded)> Attributes(byte[] rdn)
    {
        var attributes = new List<(string, byte[])>();
        var reader = new AsnReader(rdn, AsnEncodingRules.DER);
        var outer = reader.ReadSetOf();
        // Bytes after the SET are rejected, so an RDN with trailing data fails to parse and is
        // unequal unless byte-identical.
        reader.ThrowIfNotEmpty();
        while (outer.HasData)
        {
            var sequence = outer.ReadSequence();
            var type = sequence.ReadObjectIdentifier();
            var encoded = sequence.ReadEncodedValue().ToArray();
            // An AttributeTypeAndValue with anything after its value is rejected.
            sequence.ThrowIfNotEmpty();
            attributes.Add((type, encoded));
        }
        return attributes;
    }

    // RFC 5280 §7.1: two attribute values are the same when their bytes are,
    // or else when their prepared strings are.
    internal static bool ValuesEqual(byte[] left, byte[] right)
    {
        if (!left.AsSpan().SequenceEqual(right))
        {
            var a = PreparedString(left);
            if (a == null) return false;
            var b = PreparedString(right);
            if (b == null) return false;
            return string.Equals(a, b, StringComparison.Ordinal);
        }
        return true;
    }

    // RFC 5280 §7.1: string preparation drops characters mapped to nothing
    // and tag characters, maps other spaces to SPACE, and case-folds.
    private static string? PreparedString(byte[] encoded)
    {
        string? text;
        try
        {
            var tag = AsnDecoder.ReadEncodedValue(encoded, AsnEncodingRules.BER, out var offset, out var length, out _);
            // Tagged, constructed or unsupported value types return null. ValuesEqual then treats
            // them as equal only when their bytes are identical.
            if (tag.TagClass != TagClass.Universal || tag.IsConstructed) return null;
            var encoding = (UniversalTagNumber)tag.TagValue switch
            {
                UniversalTagNumber.UTF8String => StrictUtf8,
                UniversalTagNumber.PrintableString or UniversalTagNumber.IA5String
                    or UniversalTagNumber.ISO646String => StrictAscii,
                UniversalTagNumber.T61String => Encoding.Latin1,
                UniversalTagNumber.BMPString => StrictUtf16,
                UniversalTagNumber.UniversalString => StrictUtf32,
                _ => null,
            };
            if (encoding == null) return null;
            text = encoding.GetString(encoded, offset, length);
        }
        catch (AsnContentException) { return null; }
        catch (DecoderFallbackException) { return null; }

        var mapped = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A tag character is two UTF-16 code units; both are dropped.
            if (IsTagCharacter(text, i)) { i++; continue; }
            if (IsMappedToNothing(c)) continue;
            mapped.Append(IsMappedToSpace(c) ? ' ' : FoldCase(c));
        }
        // NFKC after case-folding and mapping to nothing (RFC 3454 §6).
        var normalized = UnicodeNormalization.NormalizeKC(mapped.ToString());
        var collapsed = new StringBuilder(normalized.Length);
        var previousSpace = false;
        // Leading and trailing SPACE is dropped and inner runs collapse to one. For example, "
        // Foo \t Bar " prepares to "foo bar".
        foreach (var c in normalized.AsSpan().Trim(' '))
        {
            if (c == ' ') { previousSpace = true; continue; }
            if (previousSpace) { collapsed.Append(' '); previousSpace = false; }
            // Folded again because NFKC can produce cased letters. For example, U+2121 becomes
            // "TEL", which must end as "tel".
            collapsed.Append(FoldCase(c));
        }
        return collapsed.ToString();
    }

    private static char FoldCase(char c) =>
        char.ToLowerInvariant(char.ToUpperInvariant(c));

    /// <summary>
    /// Characters dropped before comparison: control characters other than the
    /// whitespace ones, the soft hyphen, joiners, directional and format marks,
    /// variation selectors, the byte order mark and the interlinear annotation
    /// characters.
    /// </summary>
    private static bool IsMappedToNothing(char c) =>
        c is <= '\u0008' or (>= '\u000E' and <= '\u001F') or (>= '\u007F' and <= '\u0084')
            or (>= '\u0086' and <= '\u009F') or '\u00AD' or '\u034F' or '\u06DD' or '\u070F'
            or '\u1806' or (>= '\u180B' and <= '\u180E') or (>= '\u200B' and <= '\u200F')
            or (>= '\u202A' and <= '\u202E') or (>= '\u2060' and <= '\u2063')
            or (>= '\u206A' and <= '\u206F') or (>= '\uFE00' and <= '\uFE0F') or '\uFEFF'
            or (>= '\uFFF9' and <= '\uFFFC');

    // The language tag U+E0001 and the tag characters U+E0020 to U+E007F, as surrogate pairs.
    private static bool IsTagCharacter(string text, int index) =>
        text[index] == '\uDB40' && index + 1 < text.Length &&
        text[index + 1] is '\uDC01' or (>= '\uDC20' and <= '\uDC7F');

    // Whitespace controls, NEL, and Unicode space, line and paragraph separators map to SPACE.
    private static bool IsMappedToSpace(char c) =>
        c is >= '\t' and <= '\r' or '\u0085' ||
        char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.SpaceSeparator
            or System.Globalization.UnicodeCategory.LineSeparator
            or System.Globalization.UnicodeCategory.ParagraphSeparator;

    private static X509KeyUsageFlags? KeyUsageOf(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[KeyUsageOid];
        if (extension == null) return null;
        // An extension that is present but cannot be decoded yields None, granting no usage. Only
        // an absent extension yields null.
        try { return new X509KeyUsageExtension(extension, extension.Critical).KeyUsages; }
        catch (CryptographicException) { return X509KeyUsageFlags.None; }
    }

    // The path length limit of a CA certificate, or null when it sets none.
    private static int? PathLengthOf(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions[BasicConstraintsOid];
        if (extension == null) return null;
        try
        {
            var constraints = new X509BasicConstraintsExtension(extension, extension.Critical);
            // Returns null for a non-CA certificate and for a CA without pathLenConstraint. A CA
            // with pathLenConstraint 0 returns 0.
            return constraints.CertificateAuthority && constraints.HasPathLengthConstraint
                ? constraints.PathLengthConstraint
                : null;
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// The strict decoders throw on invalid bytes instead of substituting a replacement character.
    /// This keeps two different malformed values from preparing to the same string.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    private static readonly Encoding StrictAscii = Encoding.GetEncoding(
        "us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    /// <summary>
    /// BMPString and UniversalString content is big-endian, without a byte order mark.
    /// </summary>
    private static readonly Encoding StrictUtf16 = new UnicodeEncoding(bigEndian: true,
        byteOrderMark: false, throwOnInvalidBytes: true);
    private static readonly Encoding StrictUtf32 = new UTF32Encoding(bigEndian: true,
        byteOrderMark: false, throwOnInvalidCharacters: true);

    private static List<byte[]> Rdns(ReadOnlyMemory<byte> name)
    {
        var rdns = new List<byte[]>();
        var reader = new AsnReader(name, AsnEncodingRules.DER);
        var outer = reader.ReadSequence();
        // Bytes after the Name are rejected. An empty Name gives an empty list.
        reader.ThrowIfNotEmpty();
        while (outer.HasData) rdns.Add(outer.ReadEncodedValue().ToArray());
        return rdns;
    }

    /// <summary>The names of a certificate that name constraints apply to (RFC 5280 §4.2.1.10).</summary>
    private sealed class CertificateNames
    {
        public List<byte[]> Directory { get; } = new();
        public List<string> Email { get; } = new();
        public List<string> Dns { get; } = new();
        public List<string> Uri { get; } = new();
        public List<byte[]> Ip { get; } = new();
        public HashSet<int> OtherForms { get; } = new();

        public static CertificateNames Of(X509Certificate2 certificate)
        {
            var names = new CertificateNames();
            var subject = certificate.SubjectName.RawData;
            var rdns = Rdns(subject);
            // An empty subject is not recorded as a directory name, so directoryName constraints
            // never apply to it.
            if (rdns.Count > 0)
            {
                names.Directory.Add(subject);
                // An emailAddress attribute of the subject counts as an rfc822Name too.
                foreach (var rdn in rdns)
                {
                    var attributes = new AsnReader(rdn, AsnEncodingRules.DER).ReadSetOf();
                    while (attributes.HasData)
                    {
                        var sequence = attributes.ReadSequence();
                        if (sequence.ReadObjectIdentifier() != EmailAddressOid) continue;
                        // Only IA5String emailAddress values are recorded. Other string types of
                        // that attribute are skipped.
                        if (sequence.PeekTag().TagValue == (int)UniversalTagNumber.IA5String)
                            names.Email.Add(sequence.ReadCharacterString(UniversalTagNumber.IA5String));
                    }
                }
            }
            if (certificate.Extensions[SubjectAltNameOid] is { } sanExtension)
            {
                // Every SAN name form, RFC 5280 §4.2.1.6 — rfc822Name, dNSName,
                // directoryName, uniformResourceIdentifier and iPAddress. Any of
                // them is a name a constraint may bind (Appendix A.2).
                var san = new AsnReader(sanExtension.RawData, AsnEncodingRules.DER).ReadSequence();
                while (san.HasData)
                {
                    var tag = san.PeekTag();
                    var encoded = san.ReadEncodedValue();
                    names.Add(tag, encoded);
                }
            }
            return names;
        }

        private void Add(Asn1Tag tag, ReadOnlyMemory<byte> encoded)
        {
            // Every GeneralName alternative is context-tagged. Anything else is skipped and is not
            // recorded in OtherForms either.
            if (tag.TagClass != TagClass.ContextSpecific) return;
            var reader = new AsnReader(encoded, AsnEncodingRules.DER);
            switch (tag.TagValue)
            {
                case 1: // rfc822Name
                    Email.Add(Ia5(reader, tag)); break;
                case 2: // dNSName
                    Dns.Add(Ia5(reader, tag)); break;
                case 4: // directoryName — an EXPLICIT Name
                    Directory.Add(reader.ReadSequence(tag).ReadEncodedValue().ToArray()); break;
                case 6: // uniformResourceIdentifier
                    Uri.Add(Ia5(reader, tag)); break;
                case 7: // iPAddress
                    Ip.Add(reader.ReadOctetString(tag)); break;
                default:
                    // A name form this checker does not model; only its presence is kept.
                    OtherForms.Add(tag.TagValue); break;
            }
        }
    }

    /// <summary>A NameConstraints extension's subtrees, decoded base by base.</summary>
    private sealed class NameConstraints
    {
        // Each base keeps the form it decoded as, so a name is matched only by
        // subtrees of the same kind — RFC 5280 §4.2.1.10. Directory bases are
        // decoded RDN by RDN, so ValuesEqual settles them.
        private readonly List<(int Form, object? Base)> _permitted = new();
        private readonly List<(int Form, object? Base)> _excluded = new();

        public static NameConstraints Read(byte[] extension)
        {
            var constraints = new NameConstraints();
            var sequence = new AsnReader(extension, AsnEncodingRules.DER).ReadSequence();
            while (sequence.HasData)
            {
                var tag = sequence.PeekTag();
                var target = tag.TagValue switch
                {
                    0 => constraints._permitted,
                    1 => constraints._excluded,
                    _ => null,
                };
                var subtrees = sequence.ReadSequence(tag);
                // The subtrees were already read past above, so skipping an unknown field leaves
                // the outer reader positioned on the next one.
                if (target == null) continue; // only permittedSubtrees [0] and excludedSubtrees [1] are kept
                while (subtrees.HasData)
                {
                    var subtree = subtrees.ReadSequence();
                    var baseTag = subtree.PeekTag();
                    target.Add((baseTag.TagValue, DecodeBase(baseTag, subtree.ReadEncodedValue())));
                }
            }
            return constraints;
        }

        private static object? DecodeBase(Asn1Tag tag, ReadOnlyMemory<byte> encoded)
        {
            if (tag.TagClass != TagClass.ContextSpecific)
            {
                // Throws instead of skipping, so the whole extension is unreadable when any base
                // is malformed.
                throw new AsnContentException("A GeneralSubtree base must be context-specific.");
            }
            var form = tag.TagValue;
            var reader = new AsnReader(encoded, AsnEncodingRules.DER);
            // directoryName is EXPLICIT, because Name is a CHOICE, so its tag is constructed.
            // rfc822Name, dNSName, URI and iPAddress are IMPLICIT primitives.
            var basetag = new Asn1Tag(TagClass.ContextSpecific, form, form == 4);
            object? value = form switch
            {
                1 or 2 or 6 => Ia5(reader, basetag),
                4 => Rdns(reader.ReadSequence(basetag).ReadEncodedValue()),
                7 => reader.ReadOctetString(basetag),
                _ => null,
            };
            // Only decoded forms are checked for trailing data. Unmodeled forms keep a null base,
            // which Matches never accepts.
            if (value is not null && reader.HasData)
            {
                throw new AsnContentException("A GeneralSubtree base has trailing data.");
            }
            return value;
        }

        /// <summary>The violation, or null when the certificate conforms.</summary>
        public string? Violation(X509Certificate2 certificate, bool critical)
        {
            CertificateNames names;
            // Names that cannot be parsed are a violation, not a pass.
            try { names = CertificateNames.Of(certificate); }
            catch (AsnContentException) { return "its names cannot be read."; }
            // RFC 5280 §4.2.1.10: every name of a constrained form must lie
            // within one of the permitted subtrees of that form.
            foreach (var form in _permitted.Select(p => p.Form).Distinct())
            {
                var bases = _permitted.Where(p => p.Form == form).Select(p => p.Base).ToList();
                var candidates = NamesOf(names, form, critical, out var unrepresentable);
                foreach (var name in candidates)
                    if (!bases.Any(s => Matches(form, s, name!)))
                        return "a name is outside the permitted subtrees.";
                if (unrepresentable) return $"the name form [{form}] is constrained and cannot be checked.";
            }
            // Exclusion applies base by base: any name inside any excluded subtree of its form
            // fails.
            foreach (var (form, @base) in _excluded)
            {
                var candidates = NamesOf(names, form, critical, out var undecodable);
                foreach (var name in candidates)
                    if (Matches(form, @base, name!))
                        return "a name is inside an excluded subtree.";
                if (undecodable) return $"the name form [{form}] is constrained and cannot be checked.";
            }
            return null;
        }

        private static IEnumerable<object?> NamesOf(CertificateNames names, int form, bool critical, out bool unsupported)
        {
            unsupported = false;
            switch (form)
            {
                case 1: return names.Email;
                case 2: return names.Dns;
                case 4: return names.Directory;
                case 6: return names.Uri;
                case 7: return names.Ip;
                default:
                    // A critical constraint on a form the certificate carries but this
                    // checker does not decode cannot be checked.
                    unsupported = critical && names.OtherForms.Contains(form);
                    return Array.Empty<object?>();
            }
        }

        // A match is tested only against a base of the form it decoded as.
        private static bool Matches(int form, object? decodedBase, object name) => (form, decodedBase) switch
        {
            (1, string b) => EmailMatches(b, (string)name),
            (2, string b) => DnsMatches(b, (string)name),
            (4, List<byte[]> b) => DirectoryMatches(b, (byte[])name),
            (6, string b) => UriMatches(b, (string)name),
            (7, byte[] b) => IpMatches(b, (byte[])name),
            _ => false,
        };

        // RFC 5280 §7.1: a base matches a name whose leading RDNs are equal —
        // attribute by attribute, whatever order either presents them in.
        private static bool DirectoryMatches(List<byte[]> prefix, byte[] name)
        {
            List<byte[]> rdns;
            try { rdns = Rdns(name); }
            catch (AsnContentException) { return false; }
            if (prefix.Count > rdns.Count) return false;
            for (var i = 0; i < prefix.Count; i++)
                if (!RdnEquals(prefix[i], rdns[i])) return false;
            return true;
        }

        private static bool DnsMatches(string constraint, string name)
        {
            // An empty constraint matches every name.
            if (constraint.Length == 0) return true; // the empty string matches every name
            // A leading dot requires a proper suffix. ".test" matches "a.b.test" but not "test".
            if (constraint.StartsWith('.')) return name.EndsWith(constraint, StringComparison.OrdinalIgnoreCase);
            // Without a leading dot, the name must equal the constraint or be a subdomain of it.
            // "host.test" matches "host.test" and "a.host.test", but not "badhost.test".
            return string.Equals(name, constraint, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("." + constraint, StringComparison.OrdinalIgnoreCase);
        }

        private static bool EmailMatches(string constraint, string mailbox)
        {
            // A constraint containing '@' names a single mailbox and must equal it whole.
            if (constraint.Contains('@', StringComparison.Ordinal))
                return string.Equals(constraint, mailbox, StringComparison.OrdinalIgnoreCase);
            var at = mailbox.LastIndexOf('@');
            // A mailbox without '@' is compared as a whole against the domain.
            var domain = at < 0 ? mailbox : mailbox[(at + 1)..];
            return constraint.StartsWith('.')
                ? domain.EndsWith(constraint, StringComparison.OrdinalIgnoreCase)
                : string.Equals(domain, constraint, StringComparison.OrdinalIgnoreCase);
        }

        private static bool UriMatches(string constraint, string uri)
        {
            // RFC 5280 §4.2.1.10: only the host part of the name is compared;
            // a URI with no parseable host matches nothing.
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || parsed.Host.Length == 0)
                return false;
            var host = parsed.Host;
            return constraint.StartsWith('.')
                ? host.EndsWith(constraint, StringComparison.OrdinalIgnoreCase)
                : string.Equals(host, constraint, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IpMatches(byte[] constraint, byte[] address)
        {
            // The constraint is an address followed by a mask of the same length, so an IPv4
            // constraint is 8 bytes. It never matches a 16-byte IPv6 address.
            if (constraint.Length != address.Length * 2) return false;
            for (var i = 0; i < address.Length; i++)
                if ((address[i] & constraint[address.Length + i]) != (constraint[i] & constraint[address.Length + i])) return false;
            return true;
        }
    }

    /// <summary>
    /// IA5 names are implicitly tagged. The content is read as a primitive OCTET STRING under the
    /// same context tag number and taken as ASCII.
    /// </summary>
    private static string Ia5(AsnReader reader, Asn1Tag tag) =>
        System.Text.Encoding.ASCII.GetString(reader.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, tag.TagValue, false)));
}
