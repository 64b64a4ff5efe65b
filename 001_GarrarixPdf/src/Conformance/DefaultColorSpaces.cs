using System;
using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Default-colour spaces shared by the PDF/X and PDF/A conversions. A calibrated colour space maps a
/// device colour onto an absolute one through the output intent, so painting a device-coloured object
/// with the profile's own colour space is needed for it to be converted faithfully - and because
/// PDF/A's GTS_PDFA1 intent carries the same profile, painting with it keeps the page-content stream's
/// original colours (the mapping an identical source/destination profile yields is the identity).
/// Installing one wherever a page can paint with DeviceCMYK/DeviceRGB keeps them from falling back to
/// the output intent's alternate space.
/// </summary>
internal static class DefaultColorSpaces
{
    public static readonly PdfName DefaultRgb = PdfName.Of("DefaultRGB");
    public static readonly PdfName DefaultCmyk = PdfName.Of("DefaultCMYK");

    /// <summary>
    /// Each call adds two new indirect objects. The first is the Flate-compressed profile stream,
    /// whose /N must match the profile's channel count (3 for RGB, 4 for CMYK). The second is the
    /// [/ICCBased stream] array, returned by reference so every resource dictionary can share it.
    /// </summary>
    public static PdfReference AddIccBased(PdfFile file, ReadOnlySpan<byte> profile, int components)
    {
        var stream = file.Objects.Add(new PdfStream(
            new PdfDictionary { [Cos.N] = PdfInteger.Of(components), [PdfName.Filter] = Cos.FlateDecode }, PdfFonts.Deflate(profile)));
        return file.Objects.Add(new PdfArray([Cos.ICCBased, stream]));
    }

    /// <summary>Registers <paramref name="space"/> under <paramref name="key"/> in every reachable
    /// resource dictionary that does not already define it. Returns the number of dictionaries touched.</summary>
    public static int Apply(ValidationRun run, PdfName key, PdfReference space)
    {
        // Uses identity, not content equality. A resource dictionary shared by several pages or
        // forms is updated and counted once, while two distinct dictionaries with equal contents
        // each get the entry.
        var resources = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        run.VisitDictionaries((dictionary, _, _, _, _) =>
        {
            if (ValidationRun.SafeResolve(dictionary[PdfName.Resources]) is PdfDictionary own)
            {
                resources.Add(own);
            }
        });
        foreach (var page in run.Pages)
        {
            // A page with no /Resources, not even one inherited through the page tree, gets an empty
            // one of its own so the colour space has somewhere to land.
            if (PdfXRules.Inherited(page.Dictionary, PdfName.Resources) is null)
            {
                var fresh = new PdfDictionary();
                page.Dictionary[PdfName.Resources] = fresh;
                resources.Add(fresh);
            }
        }
        foreach (var annotation in run.Content.Annotations)
        {
            // An appearance's own /Resources takes precedence over the page's; add one when it has none.
            foreach (var appearance in AppearanceStreams(annotation.Dictionary))
            {
                if (ValidationRun.SafeResolve(appearance.Dictionary[PdfName.Resources]) is not PdfDictionary)
                {
                    var fresh = new PdfDictionary();
                    appearance.Dictionary[PdfName.Resources] = fresh;
                    resources.Add(fresh);
                }
            }
        }
        var applied = 0;
        foreach (var resource in resources)
        {
            // A missing /ColorSpace, or one that is not a dictionary, is replaced by a new empty
            // one.
            if (ValidationRun.SafeResolve(resource[Cos.ColorSpace]) is not PdfDictionary colorSpaces)
            {
                colorSpaces = new PdfDictionary();
                resource[Cos.ColorSpace] = colorSpaces;
            }
            if (colorSpaces.ContainsKey(key))
            {
                continue;                // a page's own colour space takes precedence
            }
            colorSpaces[key] = space;
            applied++;
        }
        // Dictionaries that already defined the key are not counted, so this is zero when nothing
        // was added.
        return applied;
    }

    /// <summary>
    /// Each /AP entry is either a single stream or a dictionary of streams keyed by appearance
    /// state. Anything else is skipped, and an annotation without /AP yields nothing.
    /// </summary>
    private static IEnumerable<PdfStream> AppearanceStreams(PdfDictionary annotation)
    {
        if (annotation.GetDictionary(Cos.AP) is not { } appearances)
        {
            yield break;
        }
        foreach (var (_, value) in appearances)
        {
            switch (ValidationRun.SafeResolve(value))
            {
                case PdfStream stream:
                    yield return stream;
                    break;
                case PdfDictionary states:
                    foreach (var (_, state) in states)
                    {
                        if (ValidationRun.SafeResolve(state) is PdfStream stateStream)
                        {
                            yield return stateStream;
                        }
                    }
                    break;
            }
        }
    }
}
