/*
 * Parses an ICC profile's header and tag table and builds transforms between device components and
 * the PCS as chains of curve, matrix and grid stages, then evaluates them per colour sample. Read
 * checks the header and records tag ranges. For gray and RGB profiles it also builds a
 * device-to-PCS matrix model straight away. The A2B/B2A table models are decoded lazily by Table
 * on first use and memoised per direction and slot. Pick orders the slots by rendering intent, and
 * ToXyz and FromXyz clamp inputs, run the stages and convert between the transform's PCS encoding
 * and XYZ. Decoded grid memory is charged once against an optional shared budget.
 */
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.Images;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

// An ICC profile as an adapter from device components to rendering-independent XYZ, rebuilt
// without the platform's colour-management stack.
internal sealed class InkIccProfile
{
    /// <summary>
    /// Caps the product of output count and grid points in one lookup table; ReadClut throws
    /// FormatException past it, so one stage holds at most 16,000,000 bytes of floats.
    /// </summary>
    private const long MaxClutValues = 4_000_000;
    /// <summary>
    /// Size of every stackalloc scratch buffer, so it bounds the channel count any stage may read
    /// or write.
    /// </summary>
    private const int MaxChannels = 16;
    /// <summary>
    /// X and Z of the D50 PCS white (Y is 1); used to normalise Lab and to rescale absolute
    /// colorimetry against the media white.
    /// </summary>
    private const double WhiteX = 0.9642, WhiteZ = 0.8249;

    /// <summary>
    /// The gray or RGB curve-and-matrix model; Pick uses it only for device to PCS, and only when
    /// no slot's table decodes.
    /// </summary>
    private readonly Transform? _matrix;
    /// <summary>
    /// Tag signature to byte range; Tags has already checked that each range lies inside the
    /// profile.
    /// </summary>
    private readonly Dictionary<string, (int Offset, int Length)> _tags;
    /// <summary>
    /// True when the header's PCS is Lab; it decides which PCS encoding a table model decodes with.
    /// </summary>
    private readonly bool _lab;
    /// <summary>
    /// Set only for stream-read profiles, whose bytes are never held; each fresh table range
    /// re-decodes the stream through it.
    /// </summary>
    private readonly Func<byte[]?>? _reread;
    private readonly GlyphOutlineCacheBudget? _budget;
    /// <summary>
    /// Profile bytes kept for lazy table decoding, set to null once all six slots have been tried.
    /// </summary>
    private byte[]? _bytes;
    private readonly (double X, double Y, double Z) _mediaWhite;
    /// <summary>
    /// Per-direction slots 0, 1 and 2 with matching read flags, so a slot whose table is missing or
    /// failed is remembered as null too.
    /// </summary>
    private readonly Transform?[] _toPcs = new Transform?[3], _fromPcs = new Transform?[3];
    private readonly bool[] _toPcsRead = new bool[3], _fromPcsRead = new bool[3];
    /// <summary>
    /// Keyed by byte range and direction, so slots whose tags point at the same table parse and
    /// charge it once, and a bad table is not parsed twice.
    /// </summary>
    private readonly Dictionary<(int Offset, int Length, bool ToPcs), Transform?>
        _read = [];
    // Tables can be shared between intents, and the budget guards distinct memory, so each is
    // charged once.
    private readonly HashSet<ClutStage> _charged = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Only Read calls this, after the header, colour space and at least one usable model have been
    /// checked.
    /// </summary>
    private InkIccProfile(int components, string space, string profileClass,
        Dictionary<string, (int Offset, int Length)> tags, bool lab, Transform? matrix,
        (double X, double Y, double Z) mediaWhite, byte[]? bytes, Func<byte[]?>? reread,
        GlyphOutlineCacheBudget? budget)
    {
        Components = components;
        Space = space;
        Class = profileClass;
        _tags = tags;
        _lab = lab;
        _matrix = matrix;
        _mediaWhite = mediaWhite;
        _bytes = bytes;
        _reread = reread;
        _budget = budget;
    }

    public int Components { get; }
    public string Space { get; }
    /// <summary>
    /// Sum of distinct grid-table bytes charged so far; it grows as Table decodes more slots.
    /// </summary>
    public long TableBytes { get; private set; }
    /// <summary>
    /// Set when any table is refused by the budget and never cleared.
    /// </summary>
    public bool OverBudget { get; private set; }
    public string Class { get; }
    /// <summary>
    /// Asking may decode tables in relative-colorimetric order and charge the budget.
    /// </summary>
    public bool CanRead
        => Pick(true, InkIntent.RelativeColorimetric) is not null;
    /// <summary>
    /// Only table models can write, because Pick never returns the matrix model for PCS to device.
    /// </summary>
    public bool CanWrite
        => Pick(false, InkIntent.RelativeColorimetric) is not null;

    // The media black point as relative luminance.
    public double BlackY => _blackY ??= FindBlackY(false);
    /// <summary>
    /// Both values are computed once and cached; the output variant always goes through the
    /// PCS-to-device round trip.
    /// </summary>
    public double OutputBlackY => _outputBlackY ??= FindBlackY(true);
    private double? _blackY, _outputBlackY;

    // Null when the profile is not an ICC profile this code can read.
    public static InkIccProfile? TryRead(PdfStream stream, GlyphOutlineCacheBudget? budget = null)
    {
        // The decoded array is used only to validate the header and tag table; it is not kept, so
        // later table reads decode the stream again.
        var bytes = Decoded(stream);
        if (bytes is null) return null;
        // The array is passed as the span while the held-bytes argument is null, which leaves only
        // the reread delegate for tables.
        return TryRead(bytes, null, () => Decoded(stream), budget);
    }

    /// <summary>
    /// Copies the span so tables can still be decoded after the caller's buffer is gone; no reread
    /// source is needed.
    /// </summary>
    public static InkIccProfile? TryRead(ReadOnlySpan<byte> profile,
        GlyphOutlineCacheBudget? budget = null)
        => TryRead(profile, profile.ToArray(), null, budget);

    private static InkIccProfile? TryRead(ReadOnlySpan<byte> profile, byte[]? bytes,
        Func<byte[]?>? reread, GlyphOutlineCacheBudget? budget)
    {
        // A profile's tag table can point anywhere; a malformed one is not an ICC profile.
        try { return Read(profile, bytes, reread, budget); }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException
            or ArgumentOutOfRangeException or OverflowException) { return null; }
    }

    private static byte[]? Decoded(PdfStream stream)
    {
        try
        {
            using var data = stream.OpenDecoded();
            using var bytes = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Stops at 16,777,216 decoded bytes and rejects the whole profile rather than
                // keeping a truncated one.
                if (bytes.Length + read > 16 * 1024 * 1024) return null;
                bytes.Write(buffer, 0, read);
            }
            return bytes.ToArray();
        }
        catch (Exception ex) when (PdfValue.IsRecoverable(ex))
        {
            // The profile itself may be unreadable even when the page's drawing is not. Colour
            // then steers by the caller's fallback, exactly as for any other unusable space.
            return null;
        }
    }

    // Device components to the PCS as relative tristimulus (D50), with the media white point
    // applied for absolute colorimetry.
    public (double X, double Y, double Z)? ToXyz(ReadOnlySpan<double> device,
        InkIntent intent = InkIntent.RelativeColorimetric)
    {
        var transform = Pick(true, intent);
        if (transform is null) return null;
        Span<double> values = stackalloc double[MaxChannels];
        // Missing or non-finite components become 0 and the rest are clamped to 0..1, so a short
        // span leaves black in the missing channels.
        for (int i = 0; i < Components; i++)
            values[i] = i < device.Length && double.IsFinite(device[i])
                ? Math.Clamp(device[i], 0.0, 1.0) : 0;
        // Stages run in place in the scratch buffer; the first three values are the PCS result.
        Run(transform.Stages, values);
        var (x, y, z) = Decode(transform.Encoding, values[0], values[1], values[2]);
        // Scales relative XYZ by media white over PCS white on each axis; e.g. a media white Y of
        // 0.9 turns a relative Y of 1 into 0.9.
        if (intent == InkIntent.AbsoluteColorimetric)
        {
            x *= _mediaWhite.X / WhiteX;
            y *= _mediaWhite.Y;
            z *= _mediaWhite.Z / WhiteZ;
        }
        return (x, y, z);
    }

    public bool FromXyz(double x, double y, double z, Span<double> device,
        InkIntent intent = InkIntent.RelativeColorimetric)
    {
        var transform = Pick(false, intent);
        if (transform is null) return false;
        // The inverse scaling of ToXyz, applied before encoding so the table sees relative values.
        if (intent == InkIntent.AbsoluteColorimetric)
        {
            x *= WhiteX / _mediaWhite.X;
            y /= _mediaWhite.Y;
            z *= WhiteZ / _mediaWhite.Z;
        }
        Span<double> values = stackalloc double[MaxChannels];
        Encode(transform.Encoding, x, y, z, values);
        Run(transform.Stages, values);
        // Writes only the first min(Components, device.Length) entries; any later entries keep
        // their contents.
        for (int i = 0; i < Components && i < device.Length; i++)
            device[i] = Math.Clamp(values[i], 0.0, 1.0);
        return true;
    }

    // Table order: each intent's own, then the other two.
    private static readonly int[] PerceptualOrder = [0, 1, 2];
    private static readonly int[] ColorimetricOrder = [1, 0, 2];
    private static readonly int[] SaturationOrder = [2, 0, 1];

    private Transform? Pick(bool toPcs, InkIntent intent)
    {
        // Every intent other than perceptual and saturation, absolute colorimetric included, uses
        // the relative order [1, 0, 2].
        int[] order = intent switch
        {
            InkIntent.Perceptual => PerceptualOrder,
            InkIntent.Saturation => SaturationOrder,
            _ => ColorimetricOrder
        };
        foreach (int index in order)
        {
            var transform = Table(toPcs, index);
            if (transform is not null) return transform;
        }
        // Without tables, only the device-to-PCS direction has a matrix model.
        return toPcs ? _matrix : null;
    }

    // A model that fails to decode stays failed for this profile rather than being re-scanned
    // per sample; once every table has been read the profile bytes are dropped.
    private Transform? Table(bool toPcs, int index)
    {
        var transforms = toPcs ? _toPcs : _fromPcs;
        var reads = toPcs ? _toPcsRead : _fromPcsRead;
        // The flag is set before decoding, so a missing, malformed or refused table is not tried
        // again for this slot.
        if (reads[index]) return transforms[index];
        reads[index] = true;
        // A missing tag leaves the slot null but still marked as read.
        if (_tags.TryGetValue((toPcs ? "A2B" : "B2A") + index, out var tag))
        {
            var key = (tag.Offset, tag.Length, toPcs);
            if (!_read.TryGetValue(key, out var transform))
            {
                var bytes = _bytes ?? _reread?.Invoke();
                // Re-checks the range because re-read bytes are not validated again by Tags;
                // device-to-PCS tables take Components inputs and give 3, PCS to device the
                // reverse.
                transform = bytes is not null && (long)tag.Offset + tag.Length <= bytes.Length
                    ? Charge(Lut(bytes.AsSpan(tag.Offset, tag.Length), toPcs ? Components : 3,
                        toPcs ? 3 : Components, _lab, toPcs))
                    : null;
                // A null result is stored too, so a second slot pointing at the same bad table
                // skips it.
                _read[key] = transform;
            }
            transforms[index] = transform;
        }
        // Pick stops at the first usable slot, so the bytes are released late or not at all.
        if (Array.TrueForAll(_toPcsRead, r => r) && Array.TrueForAll(_fromPcsRead, r => r))
            _bytes = null;
        return transforms[index];
    }

    // A transform the budget cannot afford is refused; the failure memoises like a malformed
    // table.
    private Transform? Charge(Transform? transform)
    {
        if (transform is null) return null;
        // Only grid stages are counted; stages already charged through a shared transform, and
        // repeats within this one, cost nothing.
        var fresh = transform.Stages.OfType<ClutStage>().Where(s => !_charged.Contains(s))
            .Distinct().ToList();
        long cost = fresh.Sum(s => s.Bytes);
        // Without a budget every table is accepted and only TableBytes is tracked.
        if (_budget is not null && !_budget.TryTake(cost))
        {
            OverBudget = true;
            // The refusal returns null, which Table then stores like a failed parse.
            return null;
        }
        _charged.UnionWith(fresh);
        TableBytes += cost;
        return transform;
    }

    // The ICC profile's media black point: the luminance the profile's own colorimetric
    // transform gives its black, clamped to a dark limit.
    private double FindBlackY(bool asOutput)
    {
        // Returns 0 unless ToXyz at relative colorimetric would use slot 1, or the matrix model
        // when neither slot 0 nor slot 2 decodes; otherwise it would measure a non-colorimetric
        // table.
        if (Table(true, 1) is null &&
            (_matrix is null || Table(true, 0) is not null || Table(true, 2) is not null))
            return 0;
        double y;
        Span<double> black = stackalloc double[MaxChannels];
        // An output profile's black is the device value the model gives the PCS black.
        if (asOutput || Class == "prtr")
        {
            // Sends PCS black (0, 0, 0) to the device through slot 1 and back to XYZ; gives 0 when
            // there is no reverse table.
            if (Table(false, 1) is null || !FromXyz(0, 0, 0, black) ||
                ToXyz(black[..Components]) is not { } pcs) return 0;
            y = pcs.Y;
        }
        else
        {
            // A Lab device black sits at neutral a* and b*.
            if (Space == "Lab") black[1] = black[2] = 128.0 / 255;
            (_, y, _) = ToXyz(black[..Components]) ?? (0, 0, 0);
        }
        // A non-finite luminance gives 0; the result is kept between 0 and a fixed upper limit.
        return double.IsFinite(y) ? Math.Clamp(y, 0.0, 0.18418651851244416) : 0;
    }

    public static (double X, double Y, double Z) LabToXyz(double l, double a, double b)
    {
        // Inverts CIE Lab against the D50 white; e.g. L = 100 with a = b = 0 gives fy = 1 and
        // returns (0.9642, 1, 0.8249).
        double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - b / 200;
        return (WhiteX * LabInverse(fx), LabInverse(fy), WhiteZ * LabInverse(fz));
    }

    // sRGB with 0..1 components.
    public static (double X, double Y, double Z) SrgbToXyz(double r, double g, double b)
    {
        double lr = Linear(r), lg = Linear(g), lb = Linear(b);
        // Each matrix row sums to about the PCS white (0.9642, 1.0, 0.8252), so white (1, 1, 1)
        // maps close to D50.
        return (0.4360747 * lr + 0.3850649 * lg + 0.1430804 * lb,
            0.2225045 * lr + 0.7168786 * lg + 0.0606169 * lb,
            0.0139322 * lr + 0.0971045 * lg + 0.7141733 * lb);
    }

    // A non-finite component reads as 0.
    private static double Linear(double v)
    {
        v = double.IsFinite(v) ? Math.Clamp(v, 0.0, 1.0) : 0;
        // The sRGB decoding curve: linear below 0.04045, a 2.4 power above it; e.g. 0.5 gives
        // about 0.214.
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// 108/841 is 3·(6/29)², so the linear segment and the cube meet at t = 6/29, where both give
    /// 216/24389.
    /// </summary>
    private static double LabInverse(double t)
        => t > 6.0 / 29 ? t * t * t : 108.0 / 841 * (t - 4.0 / 29);
    /// <summary>
    /// The forward counterpart: a cube root above (6/29)³ and the linear slope 24389/27 below it.
    /// </summary>
    private static double LabForward(double t)
        => t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116;

    /// <summary>
    /// Lab codes decode as L = 100·a and a*, b* = 255·code − 128; e.g. codes (0.5, 128/255,
    /// 128/255) give L = 50 and neutral a*, b*.
    /// </summary>
    private static (double X, double Y, double Z) Decode(PcsEncoding encoding,
        double a, double b, double c) => encoding switch
    {
        PcsEncoding.XyzDirect => (a, b, c),
        // u1Fixed15: 1.0 is code 32768 of 65535.
        PcsEncoding.Xyz => (a * 65535.0 / 32768, b * 65535.0 / 32768, c * 65535.0 / 32768),
        // Lab as 0..1 codes; the legacy 16-bit encoding scales them by 256/257.
        _ => LabToXyz((encoding == PcsEncoding.LabLegacy ? 257 / 256d : 1) * a * 100,
            (encoding == PcsEncoding.LabLegacy ? 257 / 256d : 1) * b * 255 - 128,
            (encoding == PcsEncoding.LabLegacy ? 257 / 256d : 1) * c * 255 - 128)
    };

    private static void Encode(PcsEncoding encoding, double x, double y, double z,
        Span<double> values)
    {
        // Non-finite or negative tristimulus values read as 0.
        x = double.IsFinite(x) ? Math.Max(0, x) : 0;
        y = double.IsFinite(y) ? Math.Max(0, y) : 0;
        z = double.IsFinite(z) ? Math.Max(0, z) : 0;
        // Only the two XYZ encodings return here; both Lab encodings fall through to the
        // conversion below.
        switch (encoding)
        {
            case PcsEncoding.XyzDirect:
                (values[0], values[1], values[2]) = (x, y, z);
                return;
            // u1Fixed15 encodes 1.0 as 32768.
            case PcsEncoding.Xyz:
                (values[0], values[1], values[2]) = (Math.Clamp(x * 32768 / 65535, 0, 1),
                    Math.Clamp(y * 32768 / 65535, 0, 1), Math.Clamp(z * 32768 / 65535, 0, 1));
                return;
        }
        // Converts XYZ to Lab against the D50 white, then to 0..1 codes; e.g. the white (0.9642,
        // 1, 0.8249) gives codes (1, 128/255, 128/255).
        double fx = LabForward(x / WhiteX), fy = LabForward(y), fz = LabForward(z / WhiteZ);
        double l = 116 * fy - 16, a = 500 * (fx - fy), b = 200 * (fy - fz);
        // The legacy factor is the inverse of Decode's, so encoding then decoding gives back the
        // same value.
        double toLegacy = encoding == PcsEncoding.LabLegacy ? 256d / 257 : 1;
        values[0] = Math.Clamp(l / 100, 0, 1) * toLegacy;
        values[1] = Math.Clamp((a + 128) / 255, 0, 1) * toLegacy;
        values[2] = Math.Clamp((b + 128) / 255, 0, 1) * toLegacy;
    }

    /// <summary>
    /// Each stage writes into a separate buffer because matrix and grid stages read all their
    /// inputs while producing outputs; only the stage's Outputs entries are copied back.
    /// </summary>
    private static void Run(Stage[] stages, Span<double> values)
    {
        Span<double> next = stackalloc double[MaxChannels];
        foreach (var stage in stages)
        {
            stage.Apply(values, next);
            next[..stage.Outputs].CopyTo(values);
        }
    }

    private static InkIccProfile? Read(ReadOnlySpan<byte> profile, byte[]? bytes,
        Func<byte[]?>? reread, GlyphOutlineCacheBudget? budget)
    {
        // Needs the 128-byte header plus the 4-byte tag count, and the "acsp" signature at bytes
        // 36..39.
        if (profile.Length < 132 || !profile[36..40].SequenceEqual("acsp"u8)) return null;
        // Data colour space at bytes 16..19, trimmed so that "RGB " matches "RGB".
        string space = System.Text.Encoding.ASCII.GetString(profile.Slice(16, 4)).TrimEnd();
        int components = space switch
        {
            "GRAY" => 1,
            "RGB" or "Lab" or "XYZ" => 3,
            "CMYK" => 4,
            _ => 0
        };
        if (components == 0) return null;
        // The PCS signature at bytes 20..23 must be Lab or XYZ; any other value rejects the
        // profile.
        bool lab = profile[20..24].SequenceEqual("Lab "u8);
        if (!lab && !profile[20..24].SequenceEqual("XYZ "u8)) return null;
        // Throws FormatException on an oversized tag count, which TryRead turns into null.
        var tags = Tags(profile);
        bool tables = false;
        // Only the presence of table tags is checked here; whether they decode is found out
        // lazily.
        for (int i = 0; i < 3; i++)
            tables |= tags.ContainsKey("A2B" + i) || tags.ContainsKey("B2A" + i);
        var matrixModel = MatrixModel(profile, tags, space, out var encoding);
        Transform? matrix = matrixModel is not null ? new Transform(matrixModel, encoding) : null;
        // A profile with neither table tags nor a gray or RGB matrix model has nothing to
        // evaluate.
        if (!tables && matrix is null) return null;
        (double x, double y, double z) mediaWhite = (WhiteX, 1, WhiteZ);
        // Reads three fixed-point values after the 8-byte type header of an "XYZ " typed wtpt tag;
        // a missing, short or non-positive white leaves D50, which makes absolute scaling a no-op.
        if (tags.TryGetValue("wtpt", out var wtpt) && wtpt.Length >= 20 &&
            profile.Slice(wtpt.Offset, 4).SequenceEqual("XYZ "u8))
        {
            double x = IccCurve.Fixed(profile.Slice(wtpt.Offset + 8)),
                y = IccCurve.Fixed(profile.Slice(wtpt.Offset + 12)),
                z = IccCurve.Fixed(profile.Slice(wtpt.Offset + 16));
            if (x > 0 && y > 0 && z > 0) mediaWhite = (x, y, z);
        }
        // Profile class from bytes 12..15; FindBlackY compares it with "prtr".
        return new InkIccProfile(components, space,
            System.Text.Encoding.ASCII.GetString(profile.Slice(12, 4)), tags, lab, matrix,
            mediaWhite, bytes, reread, budget);
    }

    /// <summary>
    /// A parse error inside one table only disables that table; the rest of the profile stays
    /// usable.
    /// </summary>
    private static Transform? Lut(ReadOnlySpan<byte> tag, int inputs, int outputs, bool lab,
        bool toPcs)
    {
        try
        {
            var stages = ReadLut(tag, inputs, outputs, lab, toPcs, out var encoding);
            return stages is not null ? new Transform(stages, encoding) : null;
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException
            or ArgumentOutOfRangeException or OverflowException) { return null; }
    }

    private static Dictionary<string, (int Offset, int Length)> Tags(ReadOnlySpan<byte> profile)
    {
        // The count at byte 128 must fit 12-byte entries after byte 132; e.g. a 1,000-byte profile
        // allows at most 72.
        uint count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(profile[128..]);
        if (count > (profile.Length - 132) / 12)
            throw new FormatException("The ICC tag table is longer than the profile.");
        var tags = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        for (int i = 0; i < (int)count; i++)
        {
            var entry = profile.Slice(132 + 12 * i, 12);
            uint offset = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(entry[4..]);
            uint length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
            // Entries that run outside the profile are dropped, and TryAdd keeps the first of
            // duplicate signatures.
            if (offset < (uint)profile.Length && length <= (uint)profile.Length - offset)
                tags.TryAdd(System.Text.Encoding.ASCII.GetString(entry[..4]),
                    ((int)offset, (int)length));
        }
        return tags;
    }

    private static Stage[]? MatrixModel(ReadOnlySpan<byte> profile,
        Dictionary<string, (int Offset, int Length)> tags, string space, out PcsEncoding encoding)
    {
        encoding = PcsEncoding.XyzDirect;
        // Gray: the kTRC curve gives luminance, and a 3×1 matrix scales it by the D50 white to
        // make X, Y and Z.
        if (space == "GRAY")
        {
            if (!tags.TryGetValue("kTRC", out var t)) return null;
            return [new CurveStage([IccCurve.Read(profile.Slice(t.Offset, t.Length), out _)]),
                new MatrixStage(3, 1, [WhiteX, 1, WhiteZ], null)];
        }
        // Only gray and RGB have a matrix model; CMYK, Lab and XYZ spaces depend on tables.
        if (space != "RGB") return null;
        var curves = new IccCurve[3];
        var matrix = new double[9];
        string[] channels = ["r", "g", "b"];
        for (int i = 0; i < 3; i++)
        {
            // Each channel needs a TRC curve and an "XYZ " typed colorant tag of at least 20
            // bytes, or there is no matrix model.
            if (!tags.TryGetValue(channels[i] + "TRC", out var trc) ||
                !tags.TryGetValue(channels[i] + "XYZ", out var xyz) || xyz.Length < 20 ||
                !profile.Slice(xyz.Offset, 4).SequenceEqual("XYZ "u8)) return null;
            curves[i] = IccCurve.Read(profile.Slice(trc.Offset, trc.Length), out _);
            for (int j = 0; j < 3; j++)
                matrix[3 * j + i] = IccCurve.Fixed(profile.Slice(xyz.Offset + 8 + 4 * j));
        }
        return [new CurveStage(curves), new MatrixStage(3, 3, matrix, null)];
    }

    private static Stage[]? ReadLut(ReadOnlySpan<byte> tag, int inputs, int outputs, bool lab,
        bool toPcs, out PcsEncoding encoding)
    {
        encoding = lab ? PcsEncoding.Lab : PcsEncoding.Xyz;
        // Bytes 8 and 9 hold the input and output channel counts, which must match this direction.
        if (tag.Length < 32 || tag[8] != inputs || tag[9] != outputs) return null;
        var signature = tag[..4];
        if (signature.SequenceEqual("mft2"u8) || signature.SequenceEqual("mft1"u8))
        {
            // A 16-bit legacy table on a Lab PCS uses the legacy Lab encoding.
            bool wide = signature[3] == (byte)'2';
            if (lab && wide) encoding = PcsEncoding.LabLegacy;
            // The stored matrix is used only for PCS to device on an XYZ PCS.
            return ReadLegacyLut(tag, inputs, outputs, wide, !toPcs && !lab);
        }
        // A table whose type doesn't match the direction is rejected rather than inverted.
        if (toPcs && signature.SequenceEqual("mAB "u8)) return ReadAToB(tag, inputs, outputs, true);
        if (!toPcs && signature.SequenceEqual("mBA "u8)) return ReadAToB(tag, inputs, outputs, false);
        return null;
    }

    private static Stage[]? ReadLegacyLut(ReadOnlySpan<byte> tag, int inputs, int outputs,
        bool wide, bool applyMatrix)
    {
        // One grid-point count at byte 10 is shared by every input.
        int grid = tag[10];
        if (grid < 2) throw new FormatException("The ICC lookup table has fewer than two grid points.");
        // 8-bit tables always have 256 curve entries; 16-bit ones store the counts at bytes 48 and
        // 50, after the nine matrix values at 12..47.
        int inputEntries = wide ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(tag[48..]) : 256;
        int outputEntries = wide ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(tag[50..]) : 256;
        if (inputEntries < 2 || outputEntries < 2)
            throw new FormatException("An ICC curve table has fewer than two entries.");
        var stages = new List<Stage>();
        if (applyMatrix)
        {
            var matrix = new double[9];
            for (int i = 0; i < 9; i++) matrix[i] = IccCurve.Fixed(tag[(12 + 4 * i)..]);
            // An identity matrix is left out of the stage list.
            if (!matrix.AsSpan().SequenceEqual(stackalloc double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }))
                stages.Add(new MatrixStage(3, 3, matrix, null));
        }
        int size = wide ? 2 : 1;
        // Curve data starts at byte 52 in 16-bit tables and at byte 48 in 8-bit ones.
        int offset = wide ? 52 : 48;
        var input = new IccCurve[inputs];
        for (int i = 0; i < inputs; i++)
        {
            input[i] = IccCurve.Table(tag.Slice(offset, inputEntries * size), size);
            offset += inputEntries * size;
        }
        int[] grids = Enumerable.Repeat(grid, inputs).ToArray();
        var values = ReadClut(tag[offset..], grids, outputs, size, out int clutBytes);
        offset += clutBytes;
        var outputCurves = new IccCurve[outputs];
        for (int i = 0; i < outputs; i++)
        {
            outputCurves[i] = IccCurve.Table(tag.Slice(offset, outputEntries * size), size);
            offset += outputEntries * size;
        }
        // Input curves, grid and output curves run in that order, after the matrix when one was
        // added.
        stages.Add(new CurveStage(input));
        stages.Add(new ClutStage(grids, values, outputs));
        stages.Add(new CurveStage(outputCurves));
        return stages.ToArray();
    }

    private static Stage[]? ReadAToB(ReadOnlySpan<byte> tag, int inputs, int outputs, bool aToB)
    {
        // All five header values are offsets from the tag start; zero marks an absent element.
        int bOffset = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(tag[12..]);
        int matrixOffset = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(tag[16..]);
        int mOffset = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(tag[20..]);
        int table = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(tag[24..]);
        int mCurves = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(tag[28..]);
        int aChannels = aToB ? inputs : outputs;
        // The bOffset curves are required; without a grid the mCurves side must have 3 channels,
        // and a grid requires the mCurves curves.
        if (bOffset <= 0 || (table <= 0 && aChannels != 3) || (table > 0 && mCurves <= 0)) return null;
        var bCurves = new CurveStage(ReadCurves(tag, bOffset, 3));
        Stage? m = mCurves > 0 ? new CurveStage(ReadCurves(tag, mCurves, aChannels)) : null;
        Stage? clut = null;
        if (table > 0)
        {
            // The grid sits on the device side: Components×3 for device to PCS, 3×Components for
            // PCS to device.
            int gridInputs = aToB ? inputs : 3, gridOutputs = aToB ? 3 : outputs;
            // Point counts for each dimension come first, the precision byte sits at 16, and the
            // values start at byte 20.
            var points = tag.Slice(table, 20);
            var grid = new int[gridInputs];
            for (int i = 0; i < gridInputs; i++)
            {
                grid[i] = points[i];
                if (grid[i] < 2) throw new FormatException("The ICC lookup table has fewer than two grid points.");
            }
            int precision = points[16];
            if (precision is not (1 or 2)) throw new FormatException("The ICC lookup table has an unknown precision.");
            clut = new ClutStage(grid, ReadClut(tag[(table + 20)..], grid, gridOutputs, precision, out _), gridOutputs);
        }
        Stage? a = null, matrix = null;
        // The matrix and the mOffset curves are used only as a pair; the matrix is 3×3 row-major,
        // with three offsets at bytes 36..47.
        if (mOffset > 0 && matrixOffset > 0)
        {
            a = new CurveStage(ReadCurves(tag, mOffset, 3));
            var values = new double[9];
            for (int i = 0; i < 9; i++) values[i] = IccCurve.Fixed(tag[(matrixOffset + 4 * i)..]);
            var offsets = new double[3];
            for (int i = 0; i < 3; i++) offsets[i] = IccCurve.Fixed(tag[(matrixOffset + 36 + 4 * i)..]);
            matrix = new MatrixStage(3, 3, values, offsets);
        }
        // Forward runs the mCurves curves, grid, mOffset curves, matrix and bOffset curves;
        // reverse runs them backwards, and absent elements are dropped.
        var order = aToB ? new Stage?[] { m, clut, a, matrix, bCurves }
            : [bCurves, matrix, a, clut, m];
        return order.OfType<Stage>().ToArray();
    }

    private static float[] ReadClut(ReadOnlySpan<byte> data, int[] grid, int outputs, int size,
        out int bytes)
    {
        // Checks the running product after each dimension, so a huge grid fails before allocation;
        // e.g. 33 points on 4 inputs with 3 outputs is 3,557,763 values.
        long values = outputs;
        foreach (int points in grid)
        {
            values *= points;
            if (values > MaxClutValues)
                throw new FormatException("The ICC lookup table is too large.");
        }
        // The byte length is reported so the legacy reader can find the output curves after the
        // grid; slicing throws if the tag is shorter.
        bytes = (int)values * size;
        var raw = data[..bytes];
        var result = new float[values];
        for (int i = 0; i < result.Length; i++)
            result[i] = size == 2 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(raw[(2 * i)..]) / 65535f : raw[i] / 255f;
        return result;
    }

    private static IccCurve[] ReadCurves(ReadOnlySpan<byte> tag, int offset, int count)
    {
        var curves = new IccCurve[count];
        for (int i = 0; i < count; i++)
        {
            curves[i] = IccCurve.Read(tag[offset..], out int consumed);
            // Rounds the consumed length up to a 4-byte boundary (+ binds before &); e.g. 14 bytes
            // advance the offset by 16.
            offset += consumed + 3 & -4;
        }
        return curves;
    }

    private enum PcsEncoding { XyzDirect, Xyz, Lab, LabLegacy }

    private sealed record Transform(Stage[] Stages, PcsEncoding Encoding);

    /// <summary>
    /// A stage computes Outputs values from the leading entries of its input; Run copies them back
    /// before the next stage.
    /// </summary>
    private abstract class Stage
    {
        protected Stage(int outputs) => Outputs = outputs;

        public int Outputs { get; }

        public abstract void Apply(ReadOnlySpan<double> input, Span<double> output);
    }

    private sealed class CurveStage : Stage
    {
        private readonly IccCurve[] _curves;

        public CurveStage(IccCurve[] curves) : base(curves.Length) => _curves = curves;

        public override void Apply(ReadOnlySpan<double> input, Span<double> output)
        {
            // Each curve maps only its own channel, so the curve count is both input and output
            // count.
            for (int i = 0; i < _curves.Length; i++) output[i] = _curves[i].Evaluate(Math.Clamp(input[i], 0.0, 1.0));
        }
    }

    private sealed class MatrixStage : Stage
    {
        private readonly int _columns;
        private readonly double[] _matrix;
        private readonly double[]? _offset;

        public MatrixStage(int rows, int columns, double[] matrix, double[]? offset) : base(rows)
        {
            _columns = columns;
            _matrix = matrix;
            _offset = offset;
        }

        public override void Apply(ReadOnlySpan<double> input, Span<double> output)
        {
            for (int row = 0; row < Outputs; row++)
            {
                // output[row] = offset[row] + Σ matrix[row·columns + column]·input[column].
                double value = _offset?[row] ?? 0;
                for (int column = 0; column < _columns; column++) value += _matrix[row * _columns + column] * input[column];
                output[row] = value;
            }
        }
    }

    private sealed class ClutStage : Stage
    {
        private readonly int[] _grid, _stride;
        private readonly float[] _values;
        public ClutStage(int[] grid, float[] values, int outputs) : base(outputs)
        {
            _grid = grid;
            _values = values;
            _stride = new int[grid.Length];
            int stride = outputs;
            // Row-major strides with the last input varying fastest and outputs interleaved; e.g.
            // grid [17, 17, 17] with 3 outputs gives strides [867, 51, 3].
            for (int i = grid.Length - 1; i >= 0; i--) { _stride[i] = stride; stride *= grid[i]; }
        }

        /// <summary>
        /// Values are stored as floats, so each costs Charge 4 bytes.
        /// </summary>
        public long Bytes => _values.Length * 4L;

        public override void Apply(ReadOnlySpan<double> input, Span<double> output)
        {
            int inputs = _grid.Length;
            Span<int> lower = stackalloc int[inputs];
            Span<double> fraction = stackalloc double[inputs];
            for (int i = 0; i < inputs; i++)
            {
                double position = Math.Clamp(input[i], 0.0, 1.0) * (_grid[i] - 1);
                // Capping lower at grid − 2 keeps the upper neighbour inside the grid; e.g. input
                // 1.0 on 17 points gives lower 15 and fraction 1.
                lower[i] = Math.Min((int)position, _grid[i] - 2);
                fraction[i] = position - lower[i];
            }
            output.Slice(0, Outputs).Clear();
            // Multilinear interpolation over the 2^inputs cell corners: the first input is the
            // corner's highest bit, each bit picks the lower or upper neighbour, and the weight is
            // the product of fractions.
            for (int corner = 0; corner < 1 << inputs; corner++)
            {
                double weight = 1;
                int offset = 0;
                for (int i = 0; i < inputs; i++)
                {
                    int d = corner >> inputs - 1 - i & 1;
                    weight *= d == 1 ? fraction[i] : 1 - fraction[i];
                    offset += (lower[i] + d) * _stride[i];
                }
                if (weight == 0) continue;
                for (int i = 0; i < Outputs; i++) output[i] += weight * _values[offset + i];
            }
        }
    }
}
