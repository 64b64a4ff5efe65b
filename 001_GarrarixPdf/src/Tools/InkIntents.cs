/*
 * Converts colours given as sRGB, Lab, XYZ or ICC-profile components into CMYK ink through a CMYK
 * output profile. The profile comes from the options, the catalog's output intents or a page's
 * output intents. Create and ForPage decide whether colour management applies at all. FromIntents
 * scans the intents, and OutputOf parses and caches one instance per profile stream in a shared
 * InkProfileStore. Every conversion ends in FromXyz, which applies black point compensation for
 * relative colorimetric, then checks a per-instance cache keyed on quantized XYZ before asking the
 * profile. Every instance built on the same store shares its byte budgets, parse caches and skip
 * counter.
 */
namespace Garrarix.Pdf.Tools;

/// <summary>Names the profile defines intents by.</summary>
internal static class InkIntents
{
    /// <summary>
    /// Any other name, including "RelativeColorimetric" itself, falls through to
    /// RelativeColorimetric.
    /// </summary>
    public static InkIntent Parse(string name) => name switch
    {
        "Perceptual" => InkIntent.Perceptual,
        "Saturation" => InkIntent.Saturation,
        "AbsoluteColorimetric" => InkIntent.AbsoluteColorimetric,
        _ => InkIntent.RelativeColorimetric,
    };
}

/// <summary>Converts XYZ colours to ink through the document's output profile.</summary>
internal sealed class InkColorManagement
{
    /// <summary>Bounded: their lookup tables dominate profile memory.</summary>
    internal const long CacheBytes = 10L << 20;
    /// <summary>Caps the colour cache, not its time: past it colours are exact but uncached.</summary>
    private const int MaxCached = 1 << 16;

    /// <summary>
    /// Keys pack the intent above bit 48 and three 16-bit quantized XYZ coordinates; see FromXyz.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, InkValue> _inks = new();
    private readonly InkProfileStore _profiles;
    private readonly InkIccProfile _output;

    private InkColorManagement(InkIccProfile output, string source, InkProfileStore profiles)
    {
        _output = output; Source = source; _profiles = profiles;
    }

    public string Source { get; }

    public InkIccProfile Output => _output;
    /// <summary>
    /// Reads the store's counter, so it totals skips across every instance sharing that store.
    /// </summary>
    public int SkippedProfiles => _profiles.SkippedProfiles;

    /// <summary>The output device the options or the document name, if any.</summary>
    public static InkColorManagement? Create(PdfInkOptions options, Garrarix.Pdf.Document.PdfDocument? document,
        InkProfileStore profiles, out string? warning)
    {
        warning = null;
        // Null with no warning means colour management is off.
        if (!options.ColorManagement)
        {
            return null;
        }
        // A profile in the options takes precedence over any intent. It is read with no budget and
        // is not cached in the store.
        if (!options.OutputProfile.IsEmpty)
        {
            var output = InkIccProfile.TryRead(options.OutputProfile.Span, (GlyphOutlineCacheBudget?)null);
            if (output is { Components: 4, CanWrite: true })
            {
                return new(output, "the output profile of the options", profiles);
            }
            warning = "The output profile could not be used (it must be a CMYK output profile with a B2A table); colours were converted with the device formulas.";
            return null;
        }
        // Without an options profile, the catalog's intents decide; with no document there is
        // nothing to read.
        return document == null ? null : FromIntents(document.File.Catalog, "the document's output intent", profiles);
    }

    private static readonly Garrarix.Pdf.Objects.PdfName OutputIntentsKey = Garrarix.Pdf.Objects.PdfName.Of("OutputIntents");
    private static readonly Garrarix.Pdf.Objects.PdfName DestOutputProfileKey = Garrarix.Pdf.Objects.PdfName.Of("DestOutputProfile");

    /// <summary>The output device a page's own intent names, if any.</summary>
    public static InkColorManagement? ForPage(PdfInkOptions options, Garrarix.Pdf.Objects.PdfDictionary page, InkProfileStore profiles)
    {
        // A page intent is only consulted when no options profile is set, so it can never override
        // one.
        return !options.ColorManagement || !options.OutputProfile.IsEmpty
            ? null
            : FromIntents(page, "the page's output intent", profiles);
    }

    private static InkColorManagement? FromIntents(Garrarix.Pdf.Objects.PdfDictionary owner, string source,
        InkProfileStore profiles)
    {
        // The first usable intent in array order wins; later ones are tried only when earlier ones
        // fail.
        if (owner.Get(OutputIntentsKey)?.Resolve() is not Garrarix.Pdf.Objects.PdfArray intents)
        {
            return null;
        }
        foreach (var item in intents)
        {
            // N defaults to 4 when absent, so a stream without N is still tried; streams declaring
            // other counts are skipped before parsing.
            if (item.Resolve() is Garrarix.Pdf.Objects.PdfDictionary intent
                && intent.Get(DestOutputProfileKey)?.Resolve() is Garrarix.Pdf.Objects.PdfStream profile
                && profile.Dictionary.GetInt(Garrarix.Pdf.Objects.PdfName.Of("N"), 4) == 4)
            {
                var result = OutputOf(profile, source, profiles);
                if (result != null)
                {
                    return result;
                }
            }
        }
        return null;
    }

    /// <summary>Only CMYK profiles with a conversion table can produce ink; anything else is skipped.</summary>
    private static InkColorManagement? OutputOf(Garrarix.Pdf.Objects.PdfStream stream, string source,
        InkProfileStore profiles)
    {
        // Keyed by stream identity and storing null for failures, so a stream is parsed once. A
        // stream reached from both the catalog and a page keeps the Source of whichever lookup
        // came first.
        if (!profiles.Outputs.TryGetValue(stream, out var result))
        {
            var output = InkIccProfile.TryRead(stream, profiles.OutputTableBytes);
            if (output is { Components: 4 })
            {
                // Reserves CacheBytes for this instance's colour cache; if the budget cannot cover
                // it, the profile counts as skipped and result stays null.
                if (!profiles.OutputTableBytes.TryTake(CacheBytes))
                {
                    profiles.SkippedProfiles++;
                }
                else if (output.CanWrite)
                {
                    result = new InkColorManagement(output, source, profiles);
                }
                else
                {
                    // A profile that cannot write ink is not kept, so the reservation and its
                    // table bytes go back to the budget. It counts as skipped only when over
                    // budget.
                    profiles.OutputTableBytes.Give(CacheBytes + output.TableBytes);
                    profiles.SkippedProfiles += output.OverBudget ? 1 : 0;
                }
            }
            // Non-CMYK and rejected profiles are cached as null too.
            profiles.Outputs[stream] = result;
        }
        return result;
    }

    public InkValue FromSrgb(double r, double g, double b, InkIntent intent = InkIntent.RelativeColorimetric)
    {
        var (x, y, z) = InkIccProfile.SrgbToXyz(r, g, b);
        return FromXyz(x, y, z, intent);
    }

    public InkValue FromLab(double l, double a, double b, InkIntent intent = InkIntent.RelativeColorimetric)
    {
        var (x, y, z) = InkIccProfile.LabToXyz(l, a, b);
        return FromXyz(x, y, z, intent);
    }

    /// <summary>Converts a colour expressed in an ICC profile's own components.</summary>
    public InkValue? FromProfile(Garrarix.Pdf.Objects.PdfStream profile, System.ReadOnlySpan<double> components,
        InkIntent intent = InkIntent.RelativeColorimetric)
    {
        // A profile that fails to read is cached as null, so it is not re-read on later calls.
        if (!_profiles.Inputs.TryGetValue(profile, out var input))
        {
            input = InkIccProfile.TryRead(profile, _profiles.InputTableBytes);
            _profiles.Inputs[profile] = input;
        }
        // A component count that does not match the profile yields null rather than an error.
        if (input == null || input.Components != components.Length)
        {
            return null;
        }
        var xyz = input.ToXyz(components, intent);
        // The OverBudget set makes each over-budget profile count as skipped once, however many
        // colours use it.
        if (xyz is null && input.OverBudget && _profiles.OverBudget.Add(input))
        {
            _profiles.SkippedProfiles++;
        }
        // Passes the input's black so relative colorimetric compensation lands it on the output
        // black.
        return xyz is { } value ? FromXyz(value.X, value.Y, value.Z, intent, input.BlackY) : null;
    }

    /// <summary>Relative colorimetric maps the source black onto the output's black.</summary>
    public InkValue FromXyz(double x, double y, double z, InkIntent intent = InkIntent.RelativeColorimetric,
        double sourceBlackY = 0)
    {
        // Scales by 16384 and clamps to 0..65535, with non-finite values treated as 0. For
        // example, Y = 1.0 becomes 16384 and Y = 0.5 becomes 8192.
        static long Quantize(double v) => (long)System.Math.Clamp(System.Math.Round((double.IsFinite(v) ? v : 0) * 16384.0), 0, 65535);

        // Compensation runs before keying, so the cache holds compensated coordinates.
        if (intent == InkIntent.RelativeColorimetric)
        {
            (x, y, z) = Compensate(x, y, z, sourceBlackY, _output.OutputBlackY);
        }
        // Quantize never exceeds 16 bits, so the four fields do not overlap.
        var key = ((long)intent << 48) | (Quantize(x) << 32) | (Quantize(y) << 16) | Quantize(z);
        if (_inks.TryGetValue(key, out var cached))
        {
            return cached;
        }
        System.Span<double> ink = stackalloc double[4];
        _output.FromXyz(x, y, z, ink, intent);
        var result = InkValue.Process(ink[0], ink[1], ink[2], ink[3], false);
        // Past MaxCached entries, new colours are still computed exactly, just not stored;
        // existing entries keep being served.
        if (_inks.Count < MaxCached)
        {
            _inks[key] = result;
        }
        return result;
    }

    /// <summary>
    /// Black point compensation: scales luminance so the source black lands on the
    /// destination black, about the D50 white point of the PCS.
    /// </summary>
    internal static (double X, double Y, double Z) Compensate(double x, double y, double z,
        double sourceY, double destinationY)
    {
        // Also avoids a zero, negative or infinite scale when either black is at or above white.
        if (sourceY == destinationY || sourceY >= 1 || destinationY >= 1)
        {
            return (x, y, z);
        }
        // Example: sourceY 0 and destinationY 0.02 give a scale of 0.98. Y 0 maps to 0.02, while Y
        // 1 maps to 0.02 + 0.98 = 1, so white stays fixed.
        var scale = (1 - destinationY) / (1 - sourceY);
        double Channel(double value, double white) => destinationY * white + (value - sourceY * white) * scale;
        // These are the D50 white point's X, Y and Z.
        return (Channel(x, 0.9642), Channel(y, 1.0), Channel(z, 0.8249));
    }
}

/// <summary>One renderer's ICC parse memory, keyed by stream identity.</summary>
internal sealed class InkProfileStore
{
    /// <summary>
    /// Defaults are 64 MiB for input tables and 128 MiB for output tables. Each accepted output
    /// profile also reserves CacheBytes from the output budget.
    /// </summary>
    public InkProfileStore(long inputBytes = 64L << 20, long outputBytes = 128L << 20)
    {
        // Reference equality keeps two streams with equal contents as separate entries.
        Inputs = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        Outputs = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        InputTableBytes = new(inputBytes);
        OutputTableBytes = new(outputBytes);
        OverBudget = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
    }

    public System.Collections.Generic.Dictionary<Garrarix.Pdf.Objects.PdfStream, InkIccProfile?> Inputs { get; }
    public System.Collections.Generic.Dictionary<Garrarix.Pdf.Objects.PdfStream, InkColorManagement?> Outputs { get; }
    public GlyphOutlineCacheBudget InputTableBytes { get; }
    public GlyphOutlineCacheBudget OutputTableBytes { get; }
    public int SkippedProfiles { get; set; }
    /// <summary>
    /// Holds input profiles already counted in SkippedProfiles.
    /// </summary>
    public System.Collections.Generic.HashSet<InkIccProfile> OverBudget { get; }
}
