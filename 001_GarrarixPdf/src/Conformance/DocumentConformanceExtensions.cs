using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>The document-builder entry points for PDF/A, PDF/UA and PDF/X conformance.</summary>
public static class DocumentConformanceExtensions
{
    internal const string StepName = "Garrarix.Pdf.Conformance";

    /// <summary>
    /// Makes everything this document produces conform to the given PDF/A level, converting
    /// the file when it is saved.
    /// </summary>
    /// <remarks><para>
    /// Text the layout had to set in an unembedded standard font cannot conform; unless
    /// <paramref name="options"/> supplies a font resolver or replacement fonts, saving throws
    /// <see cref="PdfConformanceException"/>.
    /// </para></remarks>
    /// <param name="document">The document being built.</param>
    /// <param name="level">The PDF/A level to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfAConformance level,
        DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(level);
        return Add(document, null, level, options);
    }

    /// <summary>
    /// Makes everything this document produces conform to the given PDF/UA part, converting
    /// the file when it is saved.
    /// </summary>
    /// <param name="document">The document being built.</param>
    /// <param name="part">The PDF/UA part to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfUaConformance part,
        DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(part);
        return Add(document, part, null, options);
    }

    /// <summary>
    /// Makes everything this document produces conform to both a PDF/A level and a PDF/UA
    /// part at once, on the same file.
    /// </summary>
    /// <remarks><para>
    /// PDF/UA-2 is based on PDF 2.0, so it combines only with PDF/A-4; combining it with an
    /// earlier PDF/A level throws <see cref="ArgumentException"/>.
    /// </para></remarks>
    /// <param name="document">The document being built.</param>
    /// <param name="part">The PDF/UA part to convert to.</param>
    /// <param name="level">The PDF/A level to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfUaConformance part,
        PdfAConformance level, DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(level);
        // Only PDF/UA-2 with PDF/A-1 to PDF/A-3 is rejected. For example, PDF/UA-2 with PDF/A-3
        // throws, while PDF/UA-1 with PDF/A-4 passes this check.
        if (part.Part == 2 && level.Part < 4)
        {
            throw new ArgumentException(
                $"{part.Name} is based on PDF 2.0 and cannot be combined with {level.Name}; use PDF/A-4 with PDF/UA-2, or PDF/UA-1 with PDF/A-2 or PDF/A-3.",
                nameof(level));
        }
        return Add(document, part, level, options);
    }

    /// <summary>
    /// Makes everything this document produces conform to the given PDF/X level, converting
    /// the file when it is saved.
    /// </summary>
    /// <param name="document">The document being built.</param>
    /// <param name="print">The PDF/X level to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfXConformance print,
        DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(print);
        return Add(document, null, null, options, print);
    }

    /// <summary>
    /// Makes everything this document produces conform to a PDF/A level and a PDF/X level at
    /// once, on the same file.
    /// </summary>
    /// <remarks><para>
    /// PDF/X files are PDF 1.6 files, so only PDF/A-2 and PDF/A-3 combine with PDF/X;
    /// PDF/A-1 and PDF/A-4 throw <see cref="ArgumentException"/>.
    /// </para></remarks>
    /// <param name="document">The document being built.</param>
    /// <param name="level">The PDF/A level to convert to.</param>
    /// <param name="print">The PDF/X level to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfAConformance level,
        PdfXConformance print, DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(print);
        return Add(document, null, level, options, print);
    }

    /// <summary>
    /// Makes everything this document produces conform to a PDF/UA part and a PDF/X level at
    /// once, on the same file.
    /// </summary>
    /// <remarks><para>
    /// PDF/UA-2 is based on PDF 2.0 and cannot be combined with PDF/X; it throws
    /// <see cref="ArgumentException"/>.
    /// </para></remarks>
    /// <param name="document">The document being built.</param>
    /// <param name="part">The PDF/UA part to convert to.</param>
    /// <param name="print">The PDF/X level to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfUaConformance part,
        PdfXConformance print, DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(print);
        return Add(document, part, null, options, print);
    }

    /// <summary>
    /// Makes everything this document produces conform to a PDF/A level, a PDF/UA part and a
    /// PDF/X level at once, on the same file.
    /// </summary>
    /// <param name="document">The document being built.</param>
    /// <param name="part">The PDF/UA part to convert to.</param>
    /// <param name="level">The PDF/A level to convert to.</param>
    /// <param name="print">The PDF/X level to convert to.</param>
    public static IDocumentBuilder Conformance(this IDocumentBuilder document, PdfUaConformance part,
        PdfAConformance level, PdfXConformance print, DocumentConformanceOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(level);
        ArgumentNullException.ThrowIfNull(print);
        return Add(document, part, level, options, print);
    }

    private static IDocumentBuilder Add(IDocumentBuilder document, PdfUaConformance? part, PdfAConformance? level,
        DocumentConformanceOptions? options, PdfXConformance? print = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Reject combinations with PDF/X that the standards do not allow.
        if (print is not null)
        {
            CheckCombination(part, level, print);
        }
        if ((level is not null || print is not null) && !PdfAConversionFeature.IsSupported)
        {
            throw PdfAConversionFeature.Unavailable();
        }
        // A null options argument means the defaults.
        var settings = options ?? DocumentConformanceOptions.Default;
        if (level is not null)
        {
            // Reject defaults the converter cannot fulfil now, before any saving happens.
            PdfAConverter.CheckOptions(PdfAOptions(part, settings));
        }

        // Text the layout set in an unembedded standard font cannot conform.  Unless a font
        // resolver or replacement fonts may repair that at save time, the layout refuses it,
        // naming the requested standards.
        if (document is DocumentBuilder concrete && (level is not null || part is not null || print is not null))
        {
            // PDF/X resolvers and replacements count only when PDF/X is requested, because only
            // the PDF/X step uses them.
            bool resolves = settings.FontResolver is not null || settings.PdfA?.FontResolver is not null ||
                settings.PdfA?.FontReplacements is { Count: > 0 } ||
                (print is not null && (settings.PdfX?.FontResolver is not null ||
                    settings.PdfX?.FontReplacements is { Count: > 0 }));
            // A refusing callback is installed only when nothing can repair the fallback (no
            // resolver, no replacement fonts) and OnUnfixable is not Throw. Otherwise null is
            // passed.
            concrete.ReportStandardFallback(!resolves && settings.OnUnfixable != Unfixable.Throw
                ? fallback => RefuseStandardFallback(fallback, part, level, print)
                : null);
            concrete.ReportVisibility(VisibilityStandards(part, level));
        }

        if (print is null)
        {
            // The converted memory is copied into a fresh array for the save pipeline.
            return document.OnSave(file => Convert(file, part, level, settings).Data.ToArray(), StepName);
        }

        if (!PdfAConversionFeature.IsSupported)
        {
            throw PdfAConversionFeature.Unavailable();
        }
        var printOptions = settings.PdfX;
        return document.OnSave(file => Convert(file, part, level, settings, print, printOptions).Data.ToArray(), StepName);
    }

    /// <summary>
    /// Names the requested standards with the clause the layout cites in its visibility
    /// report: clause 6.9 for PDF/A-2 and PDF/A-3, and the PDF/UA clause for the requested
    /// part; null when none applies.
    /// </summary>
    internal static string? VisibilityStandards(PdfUaConformance? part, PdfAConformance? level)
    {
        var standards = new List<string>();
        // PDF/A-1 and PDF/A-4 contribute no entry. With PDF/A-3 and a PDF/UA part, the two entries
        // are joined by " and ".
        if (level is { Part: 2 or 3 })
        {
            standards.Add(string.Create(CultureInfo.InvariantCulture,
                $"{level.Name} (ISO 19005-{level.Part}, clause 6.9)"));
        }
        if (part is not null)
        {
            standards.Add(string.Create(CultureInfo.InvariantCulture,
                $"{part.Name} (ISO 14289-{part.Part}, clause {part.Clause("7.10", "8.7")})"));
        }
        return standards.Count == 0 ? null : string.Join(" and ", standards);
    }

    internal static void RefuseStandardFallback(IReadOnlyList<StandardFallback> fallback,
        PdfUaConformance? part, PdfAConformance? level, PdfXConformance? print = null)
    {
        // An empty fallback list means nothing was set in a standard font, so there is nothing to
        // refuse.
        if (fallback.Count == 0)
        {
            return;
        }
        var standards = new List<(string Standard, string Clause)>();
        if (level is not null)
        {
            // The clause depends on the PDF/A part: 6.3.4 for part 1, 6.2.10.4.1 for part 4, and
            // 6.2.11.4.1 for parts 2 and 3.
            standards.Add((level.Name, level.Part switch
            {
                1 => "6.3.4",
                4 => "6.2.10.4.1",
                _ => "6.2.11.4.1",
            }));
        }
        if (part is not null)
        {
            standards.Add((part.Name, part.Part == 2 ? "8.4.5.5.1" : "7.21.4.1"));
        }
        if (print is not null)
        {
            standards.Add((print.Name, PdfXRules.ClauseOf("font-embedded")));
        }
        var failures = new List<ValidationFailure>();
        // There is one failure per font/face pair per requested standard. Two pairs with three
        // standards give six failures, and within a pair the code points are listed once each, in
        // ascending order.
        foreach (var group in fallback.GroupBy(f => (f.Font, f.Face)))
        {
            var glyphs = string.Join(", ", group.Select(f => f.CodePoint).Distinct().Order().Select(LayoutFonts.Describe));
            string reason = $"The font '{group.Key.Font}' has no {glyphs}, so the layout set them in the standard font {group.Key.Face}, which is not embedded. Register a font that has these characters (d.Fonts(f => f.Fallback(…))), or set DocumentConformanceOptions.FontResolver.";
            foreach (var (standard, clause) in standards)
            {
                failures.Add(new ValidationFailure(standard, clause, "standard-font-fallback", reason, null, null));
            }
        }
        throw new PdfConformanceException(new ValidationReport([.. standards.Select(s => s.Standard)], failures, false));
    }

    /// <summary>
    /// Rejects a combination with PDF/X that the standards do not allow, before anything is
    /// saved.
    /// </summary>
    private static void CheckCombination(PdfUaConformance? part, PdfAConformance? level, PdfXConformance print)
    {
        if (part?.Part == 2)
        {
            throw new ArgumentException(
                $"{print.Name} cannot be combined with {part.Name}: {print.Name} files are PDF 1.6 files " +
                $"(ISO 15930-7, 6.1), and {part.Name} is based on PDF 2.0 (ISO 14289-2, 5). Use PDF/UA-1.",
                nameof(part));
        }
        if (level is { Part: 1 or 4 })
        {
            string why = level.Part == 4
                ? $"{level.Name} is based on PDF 2.0 (ISO 19005-4)"
                : $"{level.Name} is PDF 1.4 without transparency (ISO 19005-1, 6.4), while {print.Name} keeps live transparency";
            throw new ArgumentException(
                $"{print.Name} cannot be combined with {level.Name}: {print.Name} files are PDF 1.6 files " +
                $"(ISO 15930-7, 6.1), and {why}. " +
                $"Use PDF/A-2 or PDF/A-3 with {print.Name}.",
                nameof(level));
        }
    }

    /// <summary>
    /// The PDF/A conversion options for a document: the caller's PDF/A options with the
    /// document-wide font resolver and custom rules, the PDF/UA part checked as well when one
    /// is requested, and unfixable problems reported rather than thrown.
    /// </summary>
    private static PdfAConversionOptions PdfAOptions(PdfUaConformance? part, DocumentConformanceOptions settings)
    {
        var options = settings.PdfA ?? PdfAConversionOptions.Default;
        // The document-wide FontResolver wins over the PDF/A one. Custom rules are concatenated,
        // PDF/A's first. Any PDF/UA part already in AlsoCheck is replaced by the requested one, so
        // only one part is checked.
        options = options with
        {
            FontResolver = settings.FontResolver ?? options.FontResolver,
            CustomRules = [.. options.CustomRules, .. settings.CustomRules],
            AlsoCheck = part is null
                ? options.AlsoCheck
                : [.. options.AlsoCheck.Where(s => s is not PdfUaConformance), part],
            OnUnfixable = Unfixable.Report,
        };
        return options;
    }

    /// <summary>
    /// Runs the requested conversions in memory, PDF/UA first, then PDF/A, then PDF/X, and
    /// hands back the converted bytes with the last report. Throws when that report is not
    /// valid and the options ask for it.
    /// </summary>
    internal static (ReadOnlyMemory<byte> Data, ValidationReport? Report) Convert(byte[] file,
        PdfUaConformance? part, PdfAConformance? level, DocumentConformanceOptions settings,
        PdfXConformance? print = null, PdfXConversionOptions? printOptions = null,
        PdfVtConformance? variable = null)
    {
        // The order matters: each stage opens the bytes the previous stage produced, and each
        // later report overwrites the earlier one.
        var data = (ReadOnlyMemory<byte>)file;
        ValidationReport? report = null;
        bool presetOutputIntent = false;
        if (part is not null)
        {
            var result = PdfUa.Convert(data, part, new PdfUaConversionOptions
            {
                FontResolver = settings.FontResolver ?? settings.PdfA?.FontResolver,
                Language = settings.Language,
                SaveOptions = level is null && print is null ? settings.PdfA?.SaveOptions : null,
                OnUnfixable = Unfixable.Report,
            });
            data = result.Data;
            report = result.Report;
        }
        if (level is not null)
        {
            if (!PdfAConversionFeature.IsSupported)
            {
                throw PdfAConversionFeature.Unavailable();
            }
            using var document = PdfFile.Open(data);
            // Without an accessibility part, a language the caller set is written to the
            // catalog's /Lang unless the file already has one.
            if (part is null && settings.Language is { Length: > 0 } language)
            {
                var catalog = new ValidationRun(document, 100).Catalog;
                // An existing /Lang is left as it is; only a missing or non-string one is set.
                if (catalog.Get(Cos.Lang) is not PdfString)
                {
                    catalog[Cos.Lang] = new PdfString(language);
                }
            }
            // The PDF/A options are rebuilt here rather than reused from Add, so each save reads
            // the current settings. OnUnfixable is always forced to Report; whether to throw is
            // decided once, at the end of this method.
            var archival = PdfAOptions(part, settings);
            if (print is not null)
            {
                // Without an archival output profile of its own, the press profile serves as
                // the output intent, and the PDF/X step then does not add it again.
                if (archival.OutputIntentProfile.IsEmpty && printOptions is not null &&
                    !printOptions.OutputIntentProfile.IsEmpty)
                {
                    archival = archival with
                    {
                        OutputIntentProfile = printOptions.OutputIntentProfile,
                        OutputConditionIdentifier = archival.OutputConditionIdentifier ??
                            printOptions.OutputConditionIdentifier,
                    };
                    presetOutputIntent = true;
                }
            }
            var converted = PdfA.ConvertCore(document, level, archival);
            data = converted.Data;
            report = converted.Report;
        }
        if (print is not null)
        {
            var document = printOptions ?? PdfXConversionOptions.Default;
            using var pdf = PdfFile.Open(data);
            // The language is written here only when neither the PDF/UA step (which receives it)
            // nor the PDF/A step (which writes it) ran before.
            if (part is null && level is null && settings.Language is { Length: > 0 } language)
            {
                var catalog = new ValidationRun(pdf, 100).Catalog;
                if (catalog.Get(Cos.Lang) is not PdfString)
                {
                    catalog[Cos.Lang] = new PdfString(language);
                }
            }
            if (variable is not null)
            {
                // The whole document forms one PDF/VT part starting at page 1; for a 12-page file
                // that is PdfVtPart(1, 12).
                PdfVtWriter.Apply(pdf, [new PdfVtPart(1, ValidationRun.CollectPages(pdf).Count)],
                    variable, document.ModificationDate, document.Clock);
            }
            data = PdfX.ConvertCore(pdf, print, document with
            {
                OutputIntentProfile = presetOutputIntent ? ReadOnlyMemory<byte>.Empty : document.OutputIntentProfile,
                FontResolver = document.FontResolver ?? settings.FontResolver ?? settings.PdfA?.FontResolver,
                SaveOptions = document.SaveOptions ?? (level is null ? settings.PdfA?.SaveOptions : null),
                OnUnfixable = Unfixable.Report,
            }, level).Data;
            var standards = new List<ConformanceStandard>();
            if (level is not null)
            {
                standards.Add(level);
            }
            if (part is not null)
            {
                standards.Add(part);
            }
            standards.Add(print);
            if (variable is not null)
            {
                standards.Add(variable);
            }
            using var odf = PdfFile.Open(data);
            // Each conversion reported only on its own standard, so the final file is validated
            // again against every requested standard together: PDF/A, PDF/UA, PDF/X, then PDF/VT.
            // This report replaces the earlier ones.
            report = PdfValidator.Run(odf, new ValidationProfile
            {
                Standards = standards,
                Custom = [.. settings.PdfA?.CustomRules ?? [], .. document.CustomRules, .. settings.CustomRules],
            });
        }
        else if (level is null && settings.CustomRules.Count > 0)
        {
            // With no archival conversion, a custom rule still gets its say in an
            // accessibility-only save.
            using var document = PdfFile.Open(data);
            report = PdfValidator.Run(document, new ValidationProfile
            {
                Standards = [part!],
                Custom = settings.CustomRules,
            });
        }
        // The throw comes only after every step has run, so the exception carries the report on
        // the final file. With any other OnUnfixable value, an invalid report is returned instead.
        if (report is not null && !report.IsValid && settings.OnUnfixable == Unfixable.Throw)
        {
            throw new PdfConformanceException(report);
        }
        return (data, report);
    }
}
