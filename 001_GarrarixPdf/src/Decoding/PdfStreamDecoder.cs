using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// Decodes PDF streams through the filter chain named by their /Filter entry, substituting
/// the matching /DecodeParms entry for each filter. Filters are resolved by name, the
/// registered ones before the built-in ones.
/// </summary>
internal sealed class PdfStreamDecoder {
    private static readonly IPdfStreamFilter[] BuiltIn =
        [FlateFilter.Instance, LzwFilter.Instance, Ascii85Filter.Instance, AsciiHexFilter.Instance,
            RunLengthFilter.Instance, CcittFaxFilter.Instance, DctPassthroughFilter.Instance,
            IdentityCryptFilter.Instance];

    private readonly IReadOnlyList<IPdfStreamFilter> _filters;
    private readonly bool _perFileBudget;
    private ParseContext _context;
    private long _decodedTotal;

    /// <summary>The shared decoder over the built-in filters.</summary>
    public static PdfStreamDecoder Default { get; } = new(PdfLimits.Default, [], false);

    /// <summary>Creates a decoder that accounts decoded bytes to the file it is attached to.</summary>
    public PdfStreamDecoder(PdfLimits limits, IReadOnlyList<IPdfStreamFilter>? filters = null)
        : this(limits, filters ?? [], perFileBudget: true) { }

    private PdfStreamDecoder(PdfLimits limits, IReadOnlyList<IPdfStreamFilter> filters, bool perFileBudget) {
        Limits = limits;
        _filters = filters;
        _perFileBudget = perFileBudget;
    }

    /// <summary>The limits enforced by this decoder.</summary>
    public PdfLimits Limits { get; }

    internal FilterContext FilterContext {
        get {
            ParseContext context = _context;
            // The predictor row cap is the smaller of the stream limit and 16 MiB (16,777,216
            // bytes).
            long maxRow = Math.Min(Limits.MaxStreamBytes, 16L * 1024 * 1024);
            return context is null
                ? FilterContext.Detached with { MaxRowBytes = maxRow }
                : new FilterContext(context.IsLenient, maxRow, null);
        }
    }

    internal void Attach(ParseContext context) {
        if (_perFileBudget) {
            // Only the first context attached is kept. The Default decoder never attaches, so it
            // has no file report and no per-file budget.
            Interlocked.CompareExchange(ref _context, context, null);
        }
    }

    /// <summary>Opens a stream for reading with all of its filters applied.</summary>
    public Stream Open(PdfStream stream, long sourceOffset = -1) {
        // The raw length is read before any filter wraps the data, so every stage's ratio is
        // measured against the bytes stored in the file.
        long encodedLength = stream.RawLength;
        Stream data = stream.OpenRaw();
        (List<PdfName> names, List<PdfDictionary> parameters) = ReadFilterChain(stream.Dictionary, Limits, sourceOffset);
        // A leading /Crypt filter that was already applied to the data is skipped.
        int start = stream.CryptFilterApplied && names.Count > 0 && PdfName.Crypt.Equals(names[0]) ? 1 : 0;
        if (names.Count == start) {
            return data;
        }
        try {
            for (int index = start; index < names.Count; index++) {
                IPdfStreamFilter filter = Find(names[index])
                    ?? throw new PdfParseException(
                        $"No decoder is registered for the /{names[index]} filter.",
                        PdfErrorCode.UnsupportedFilter, sourceOffset);
                // The built-in pass-through hands the encoded JPEG data onward, so no
                // filter may follow it.
                if (ReferenceEquals(filter, DctPassthroughFilter.Instance) && index < names.Count - 1) {
                    throw new PdfParseException(
                        $"The built-in /{names[index]} filter passes the JPEG data through, so it must be the last filter.",
                        PdfErrorCode.UnsupportedFilter, sourceOffset);
                }
                // Each intermediate stage is checked against the size and ratio limits but not
                // counted against the file budget. Only the wrapper at the end counts, so bytes
                // are not counted once per stage.
                if (index > start) {
                    data = new LimitedDecodeStream(data, encodedLength, this, sourceOffset, false);
                }
                // A missing or shorter /DecodeParms array leaves the later filters with default
                // parameters.
                PdfDictionary parms = index < parameters.Count ? parameters[index] : null;
                data = filter is FlateFilter ? FlateFilter.Decode(data, parms, FilterContextAt(sourceOffset))
                    : filter is LzwFilter ? LzwFilter.Decode(data, parms, FilterContext.MaxRowBytes)
                    : filter.Decode(data, parms);
            }
        } catch (NotSupportedException unsupported) {
            // Disposing the partly built chain also disposes the raw stream under it.
            data.Dispose();
            throw new PdfParseException(unsupported.Message, PdfErrorCode.UnsupportedFilter, sourceOffset, unsupported);
        } catch {
            data.Dispose();
            throw;
        }
        return new LimitedDecodeStream(data, encodedLength, this, sourceOffset);
    }

    /// <summary>Decodes an entire stream into a new byte array.</summary>
    public byte[] ReadAll(PdfStream stream, long sourceOffset = -1) {
        using Stream decoded = Open(stream, sourceOffset);
        using MemoryStream output = new();
        decoded.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>A filter context whose notes reach the attached file's report.</summary>
    private FilterContext FilterContextAt(long sourceOffset) {
        FilterContext context = FilterContext;
        ParseContext file = _context;
        // The report carries this stream's offset, so notes from the inflater point at the right
        // stream.
        return file is null ? context : context with { Report = (code, message) => file.Report(code, message, sourceOffset) };
    }

    internal void Account(long bytes, long sourceOffset) {
        // A current overlay budget replaces the per-file count entirely.
        DecodeBudget overlay = DecodeBudget.Current;
        if (overlay is not null) {
            overlay.Account(bytes, sourceOffset);
        } else if (_perFileBudget && Interlocked.Add(ref _decodedTotal, bytes) > Limits.MaxDecodedBytesPerFile) {
            throw new PdfLimitExceededException(
                $"Decoded streams exceed {Limits.MaxDecodedBytesPerFile} bytes for this file.",
                nameof(PdfLimits.MaxDecodedBytesPerFile), Limits.MaxDecodedBytesPerFile, sourceOffset);
        }
    }

    private static (List<PdfName> Names, List<PdfDictionary> Parameters) ReadFilterChain(
        PdfDictionary dictionary, PdfLimits limits, long sourceOffset) {
        List<PdfName> names = new();
        List<PdfDictionary> parameters = new();

        PdfObject filter = dictionary.Get(PdfName.Filter);
        if (filter is PdfName single) {
            names.Add(single);
        } else if (filter is PdfArray array) {
            // The count is checked before any element is resolved. Elements that do not resolve to
            // a name are left out.
            if (array.Count > limits.MaxFilterChainLength) {
                throw new PdfLimitExceededException(
                    $"A stream has {array.Count} filters, more than {limits.MaxFilterChainLength}.",
                    nameof(PdfLimits.MaxFilterChainLength), limits.MaxFilterChainLength, sourceOffset);
            }
            foreach (PdfObject element in array) {
                if (element.Resolve() is PdfName name) {
                    names.Add(name);
                }
            }
        }

        // /DecodeParms is parallel to /Filter; a null entry means default parameters.
        PdfObject parms = dictionary.Get(PdfName.DecodeParms);
        // A single dictionary applies to the first filter.
        if (parms is PdfDictionary singleParameters) {
            parameters.Add(singleParameters);
        } else if (parms is PdfArray parameterArray) {
            foreach (PdfObject element in parameterArray) {
                // Entries that are not dictionaries are kept as null so the positions still line
                // up with /Filter.
                parameters.Add(element.Resolve() as PdfDictionary);
            }
        }
        return (names, parameters);
    }

    /// <summary>Whether the name resolves to the built-in pass-through, which yields the encoded data unchanged.</summary>
    internal bool PassesThrough(PdfName name) => ReferenceEquals(Find(name), DctPassthroughFilter.Instance);

    /// <summary>Whether a filter registered with this decoder handles this name.</summary>
    internal bool HasRegistered(PdfName name) {
        foreach (IPdfStreamFilter filter in _filters) {
            if (filter.Names.Contains(name)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Registered filters are searched first, so they can replace a built-in filter of the same
    /// name.
    /// </summary>
    private IPdfStreamFilter Find(PdfName name) {
        foreach (IPdfStreamFilter filter in _filters) {
            if (filter.Names.Contains(name)) {
                return filter;
            }
        }
        foreach (IPdfStreamFilter filter in BuiltIn) {
            if (filter.Names.Contains(name)) {
                return filter;
            }
        }
        return null;
    }
}
