#nullable enable

using System;
using System.Linq;
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Security;

/// <summary>
/// A keyless, per-file unlock grant for an encrypted document.
///
/// Binds three things: the file's identity id[0], the security handler, and a canonical
/// fingerprint of the /Encrypt dictionary. A grant issued for one file does not open another
/// file or the same file with changed encryption parameters; those return null.
/// </summary>
internal sealed class PdfFileUnlock
{
    private const int MaxDepth = 8;
    private const int MaxNodes = 4096;

    private readonly PdfSecurityHandler _handler;
    private readonly byte[] _firstId;
    private readonly string _fingerprint;

    private PdfFileUnlock(PdfSecurityHandler handler, byte[] firstId, string fingerprint, PdfSecurityInfo info)
    {
        _handler = handler;
        _firstId = firstId;
        _fingerprint = fingerprint;
        Info = info;
    }

    public PdfSecurityInfo Info { get; }

    /// <summary>
    /// Builds a grant bound to the supplied dictionary and identity. Null when the
    /// structure's size/depth budget is exceeded.
    /// </summary>
    public static PdfFileUnlock? Capture(
        PdfSecurityHandler handler,
        PdfDictionary dictionary,
        byte[] firstId,
        PdfSecurityInfo info)
    {
        var fingerprint = Fingerprint(dictionary);
        // The identity is copied, so a caller that later changes its array cannot change what the
        // grant matches.
        return fingerprint is null ? null : new PdfFileUnlock(handler, firstId.ToArray(), fingerprint, info);
    }

    /// <summary>
    /// The unlocked handler for this file, or null when the identity or the encryption structure
    /// no longer matches what the grant recorded.
    /// </summary>
    public PdfSecurityHandler? Open(PdfDictionary dictionary, byte[] firstId)
    {
        // Both the identity and the encryption structure must match. An unfingerprintable
        // dictionary yields null, which never equals a recorded fingerprint.
        if (!firstId.AsSpan().SequenceEqual(_firstId) || Fingerprint(dictionary) != _fingerprint)
        {
            return null;
        }

        return _handler.Rebind(dictionary);
    }

    /// <summary>Deterministic serialisation of the dictionary with recursively sorted keys, so
    /// values that compare equal produce the same text and key order never matters.</summary>
    internal static string? Fingerprint(PdfDictionary dictionary)
    {
        var text = new StringBuilder();
        var budget = MaxNodes;
        return Write(dictionary, text, 0, ref budget) ? text.ToString() : null;
    }

    private static bool Write(PdfObject? value, StringBuilder text, int depth, ref int budget)
    {
        // Bounded walk: both depth and node count are limited.
        if (depth > MaxDepth || --budget < 0)
        {
            return false;
        }

        switch (value?.Resolve())
        {
            // A missing value and an explicit null both serialise as N and compare equal.
            case null:
            case PdfNull:
                text.Append('N');
                return true;
            case PdfBoolean b:
                text.Append(b.Value ? "T" : "F");
                return true;
            case PdfInteger i:
                // Each scalar has a type letter and a ';' terminator, so I1;I2; and I12; stay
                // distinct and integer 1 never equals real 1.
                text.Append('I').Append(i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                return true;
            case PdfReal r:
                // The "R" format with invariant culture round-trips the value, so distinct reals
                // never collapse to the same text.
                text.Append('R').Append(r.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                return true;
            case PdfName n:
                // Latin-1 keeps the raw name bytes, including bytes that are not valid UTF-8.
                text.Append('/').Append(Convert.ToHexString(Encoding.Latin1.GetBytes(n.ToString()))).Append(';');
                return true;
            case PdfString s:
                text.Append('S').Append(Convert.ToHexString(s.Bytes)).Append(';');
                return true;
            case PdfArray array:
                text.Append('[');
                foreach (var item in array)
                {
                    if (!Write(item, text, depth + 1, ref budget))
                    {
                        return false;
                    }
                }

                text.Append(']');
                return true;
            case PdfDictionary dict:
                text.Append('<');
                // Ordinal ordering gives one key order whatever the culture or the order in the
                // file.
                foreach (var (key, child) in dict.OrderBy(e => e.Key.ToString(), StringComparer.Ordinal))
                {
                    text.Append('/').Append(Convert.ToHexString(Encoding.Latin1.GetBytes(key.ToString()))).Append(';');
                    if (!Write(child, text, depth + 1, ref budget))
                    {
                        return false;
                    }
                }

                text.Append('>');
                return true;
            default:
                // Any object kind not listed fails the whole fingerprint, so Capture returns null
                // and no grant is made.
                return false;
        }
    }
}
