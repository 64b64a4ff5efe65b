using System.Globalization;

using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>The part-aware rules that reach beyond individual content streams (PDF/A-1 ISO 19005-1 6.2, PDF/A-2 and -3 ISO 19005-2 / -3 6.2 and 6.5.2, 6.6.1 and 6.7, PDF/A-4 ISO 19005-4 6.2, 6.5.2, 6.6.3 and 6.7).</summary>
internal static partial class PdfARules
{
    /// <summary>Checks the JPEG 2000 data of an image with the JPXDecode filter.</summary>
    private static void CheckJpeg2000(Checker check, Found image, PdfStream stream)
    {
        // Clause takes the clause for PDF/A-1, then for parts 2 and 3, then for part 4.
        var c = check.Standard.Clause("6.2.4", "6.2.8.3", "6.2.7.3");

        // Without codestream bytes, this check reports nothing.
        if (JpxData(check.Run, stream) is not { } data)
        {
            return;
        }

        if (Jpeg2000Header.TryRead(data.Span) is not { } header)
        {
            // The 4 MiB window is the validator's own decode bound; a header whose
            // boxes do not end within it cannot be read.
            if (data.Length >= MaxJpxHeader && Filters(stream.Dictionary).Skip(1).Any() && (Jpeg2000Header.HeaderLength(data.Span) ?? int.MaxValue) > data.Length)
            {
                check.Fail("jpeg2000", c, $"The boxes before the codestream of an image with the JPXDecode filter are larger than the {MaxJpxHeader / (1024 * 1024)} MiB the validator decodes, so its JPEG 2000 header cannot be read.", image.Page, image.Id);

                return;
            }

            check.Fail("jpeg2000", c, "An image with the JPXDecode filter does not hold JPEG 2000 data that can be read.", image.Page, image.Id);

            return;
        }

        // A PDF image with a /ColorSpace entry takes that space; 6.2.4 checks it
        // itself, and the header is only the fallback for an image that has none.
        if (!image.Dictionary.ContainsKey(Cos.ColorSpace))
        {
            if (header.Channels is not (1 or 3 or 4))
            {
                check.Fail("jpeg2000", c, $"The JPEG 2000 data of an image has {header.Channels} colour channels; PDF/A allows 1, 3 or 4.", image.Page, image.Id);
            }

            var specs = header.ColorSpecs;
            // A lone colour specification is taken whatever its APPROX. Among several, exactly one
            // must have APPROX 1, otherwise exact stays null. For example, specs with APPROX 1 and
            // 1 give null. With no specs at all, exact is null and nothing is reported.
            var exact = specs.Count == 1 ? specs[0] : specs.Where(static s => s.Approximation == 1).ToList() is { Count: 1 } refinements ? refinements[0] : (Jpeg2000ColorSpec?)null;

            if (specs.Count > 1 && exact is null)
            {
                check.Fail("jpeg2000", c, $"The JPEG 2000 data of an image has {specs.Count} colour specifications, but not exactly one with APPROX 1.", image.Page, image.Id);
            }
            else if (exact is { } spec && spec.Method is not (1 or 2 or 3))
            {
                check.Fail("jpeg2000", c, $"The colour specification of the JPEG 2000 data of an image uses method {spec.Method}; PDF/A allows 1, 2 or 3.", image.Page, image.Id);
            }
            else if (exact is { Method: 1, EnumeratedColorSpace: 19 })
            {
                check.Fail("jpeg2000", c, "The JPEG 2000 data of an image uses the enumerated colour space 19 (CIEJab).", image.Page, image.Id);
            }
        }

        if (header.BitDepths is { Length: > 0 } depths)
        {
            // Mixed depths fail even when each lies in 1 to 38. For example, depths 8, 8, 16 fail
            // and are listed as "8, 16".
            if (depths.Distinct().Count() > 1 || depths[0] is < 1 or > 38)
            {
                check.Fail("jpeg2000", c, $"The channels of the JPEG 2000 data of an image have the bit depths {string.Join(", ", depths.Distinct())}; PDF/A needs one bit depth of 1 to 38.", image.Page, image.Id);
            }
        }
    }

    /// <summary>The bytes of the codestream to check a JPX image from, within the header window the validator decodes.</summary>
    internal static System.ReadOnlyMemory<byte>? JpxData(ValidationRun run, PdfStream stream)
    {
        var filters = Filters(stream.Dictionary).ToList();

        // A single filter is JPXDecode itself, so the raw bytes are already the codestream.
        if (filters.Count is 1)
        {
            return stream.RawData;
        }

        // The filters before JPXDecode are decoded, with their parameters trimmed
        // to match, and only as far as the header window.
        var trimmed = new PdfDictionary();

        // The entries are copied into a new dictionary so the stream's own dictionary keeps all
        // its filters.
        foreach (var (key, value) in stream.Dictionary)
        {
            trimmed[key] = value;
        }

        // Every filter but the last is kept, so the last is the one treated as JPXDecode.
        trimmed[PdfName.Filter] = new PdfArray(filters.Take(filters.Count - 1).Select(static f => PdfName.Of(f)));

        if (ValidationRun.SafeResolve(stream.Dictionary[PdfName.DecodeParms]) is PdfArray parameters)
        {
            // /DecodeParms is cut to the same count so each parameter set stays paired with its
            // filter. A non-array value stays as copied above.
            trimmed[PdfName.DecodeParms] = new PdfArray(parameters.Take(filters.Count - 1));
        }

        return run.DecodePrefix(new PdfStream(trimmed, stream.RawData, stream.Decoder, stream.SourceOffset, false), Jpeg2000Header.HeaderLength, MaxJpxHeader);
    }

    /// <summary>Two Separation colour spaces that share a colorant must share their colour, 6.2.4.4.</summary>
    private static void CheckSeparations(Checker check, ContentFacts facts)
    {
        // One CosComparison serves every pair, so the budget bounds the whole check, not each
        // comparison.
        const int budget = 1000000;

        // The first space seen for a colorant is the reference. Later ones are compared with it,
        // not with each other.
        var first = new Dictionary<string, (PdfObject Alternate, PdfObject Transform)>(StringComparer.Ordinal);
        // Each colorant is reported at most once, however many spaces differ.
        var reported = new HashSet<string>(StringComparer.Ordinal);
        var comparison = new CosComparison(budget);

        foreach (var (name, alternate, transform, page) in facts.Separations)
        {
            if (!first.TryGetValue(name, out var earlier))
            {
                first[name] = (alternate, transform);
            }
            else if (!comparison.Equal(earlier.Alternate, alternate) || !comparison.Equal(earlier.Transform, transform))
            {
                if (reported.Add(name))
                {
                    check.Fail("separation", "6.2.4.4", $"The Separation colour spaces of the colorant {name} have different alternate spaces or tint transforms.", page);
                }
            }
        }

        if (comparison.Exhausted)
        {
            check.Fail("separation", "6.2.4.4", string.Create(CultureInfo.InvariantCulture, $"The Separation colour spaces hold more than {budget} values to compare; the rest of them was not checked."));
        }

        // A DeviceN colour space needs a /Colorants entry for each of its
        // colorants other than the process colorants.
        foreach (var (space, page) in facts.DeviceNSpaces)
        {
            // A DeviceN space without a names array is skipped, not reported.
            if (ValidationRun.SafeResolve(space[1]) is not PdfArray names)
            {
                continue;
            }

            // The attributes dictionary is the optional fifth element. Without it, colorants is
            // null and every non-process colorant is reported.
            var colorants = (space.Count > 4 ? ValidationRun.SafeResolve(space[4]) : null) is PdfDictionary attributes ? attributes.GetDictionary(Cos.Colorants) : null;
            // Names that are not text are dropped rather than reported.
            var unnamed = names.Select(Cos.Text).OfType<string>().Where(n => !ProcessColorants.Contains(n) && colorants?.ContainsKey(PdfName.Of(n)) != true).ToList();

            if (unnamed.Count > 0)
            {
                // Only the first eight names go into the message.
                check.Fail("devicen-colorants", "6.2.4.4", $"A DeviceN colour space has no /Colorants entry for the spot colour(s) {string.Join(", ", unnamed.Take(8))}.", page);
            }
        }
    }

    /// <summary>Compares two objects by value, within a node budget.</summary>
    internal static bool CosEqual(PdfObject a, PdfObject b) => new CosComparison(1000000).Equal(a, b);

    /// <summary>The annotation flag bits an annotation of the given conformance may not set.</summary>
    // Invisible (1), Hidden (2) and NoView (32).
    internal static int ForbiddenFlags(PdfAConformance standard) => 35 | (standard.Part > 1 ? FlagToggleNoView : 0);

    /// <summary>Tells whether an annotation subtype may appear in a file of the given conformance.</summary>
    internal static bool IsAnnotationTypeAllowed(PdfAConformance standard, string? subtype)
    {
        // PdfA-1 uses its own list. A null or unlisted subtype is never allowed, whatever the
        // switch below says.
        if (subtype is null || !(standard.Part == 1 ? AnnotationTypes14 : AnnotationTypes).Contains(subtype))
        {
            return false;
        }

        return standard.Part switch
        {
            1 => subtype is not ("FileAttachment" or "Sound" or "Movie"),
            2 or 3 => subtype is not ("3D" or "Sound" or "Screen" or "Movie"),
            _ => subtype switch
            {
                "Sound" or "Screen" or "Movie" => false,
                "3D" or "RichMedia" => standard.Level == 'e',
                "FileAttachment" => standard.Level == 'f',
                _ => true,
            },
        };
    }

    /// <summary>Tells whether an action of the given type may appear in a file of the given conformance.</summary>
    internal static bool IsActionAllowed(PdfAConformance standard, string? type) => type switch
    {
        null => true,
        "Launch" or "Sound" or "Movie" or "ResetForm" or "ImportData" or "SetState" or "NOP" => false,
        "JavaScript" => standard.Part == 4,
        "Trans" or "Rendition" or "Hide" => standard.Part == 1,
        "GoTo3DView" or "SetOCGState" => standard.Part == 1 || (standard.Part == 4 && standard.Level == 'e'),
        _ => true,
    };

    /// <summary>Tells whether an annotation's rectangle has no size.</summary>
    internal static bool IsZeroSize(PdfDictionary annotation)
    {
        // Both width and height must be zero; a rectangle flat in one direction still has size.
        return annotation.GetArray(Cos.Rect) is { Count: 4 } rect
            && Cos.Number(rect[0]) == Cos.Number(rect[2]) && Cos.Number(rect[1]) == Cos.Number(rect[3]);
    }

    private static void CheckAnnotations(Checker check)
    {
        var standard = check.Standard;

        foreach (var annotation in check.Run.Content.Annotations)
        {
            var dictionary = annotation.Dictionary;
            var subtype = Cos.Text(dictionary.Get(PdfName.Subtype));

            if (!IsAnnotationTypeAllowed(standard, subtype))
            {
                check.Fail("annotation-type", standard.Clause("6.5.2", "6.3.1", "6.3.1"), $"{standard.Name} does not allow {subtype ?? "untyped"} annotations.", annotation.Page, annotation.Id);
            }

            var flagClause = standard.Clause("6.5.3", "6.3.2", "6.3.2");
            // In parts 2 and 3 only a Popup counts here; part 4 adds annotations without size.
            var popup = subtype == "Popup" || (standard.Part == 4 && IsZeroSize(dictionary));

            // PDF/A-1 needs /F on every annotation; later parts excuse the popups above.
            if (!dictionary.TryGetInteger(Cos.AnnotF, out var flags))
            {
                if (standard.Part == 1 || !popup)
                {
                    check.Fail("annotation-flags", flagClause, $"A {subtype} annotation has no /F flags.", annotation.Page, annotation.Id);
                }
            }
            else if ((flags & 4) == 0 || (flags & ForbiddenFlags(standard)) != 0)
            {
                check.Fail("annotation-flags", flagClause, $"A {subtype} annotation does not print or is hidden (/F {flags}).", annotation.Page, annotation.Id);
            }

            // ISO 19005-1 6.5.3 forbids a /CA other than 1.0.
            if (standard.Part == 1 && Cos.Number(dictionary.Get(Cos.CA)) is { } alpha && alpha != 1)
            {
                check.Fail("annotation-alpha", "6.5.3", string.Create(CultureInfo.InvariantCulture, $"A {subtype} annotation has /CA {alpha}."), annotation.Page, annotation.Id);
            }

            // In PDF/A-1, /C and /IC colours are RGB and need an RGB output intent.
            if (standard.Part == 1 && (dictionary.ContainsKey(Cos.C) || dictionary.ContainsKey(Cos.IC)) && check.Run.OutputIntents.ColorSpace != "RGB ")
            {
                check.Fail("annotation-color", "6.5.3", $"A {subtype} annotation has /C or /IC colours without an RGB output intent.", annotation.Page, annotation.Id);
            }

            CheckAppearance(check, annotation, subtype);
            CheckAnnotationActions(check, annotation, subtype);
        }
    }

    private static void CheckAppearance(Checker check, Found found, string? subtype)
    {
        var standard = check.Standard;
        var dictionary = found.Dictionary;
        var clause = standard.Clause("6.5.3", "6.3.3", "6.3.3");

        if (dictionary.GetDictionary(Cos.AP) is not { } appearance)
        {
            // PDF/A-1 requires an appearance of widgets only; the later parts of
            // every annotation but a popup, a link or one without size.
            bool needsAppearance;

            if (standard.Part == 1)
            {
                needsAppearance = subtype == "Widget";
            }
            else
            {
                var zeroSize = IsZeroSize(dictionary) || subtype is "Popup" or "Link";

                needsAppearance = !zeroSize;
            }

            if (needsAppearance)
            {
                // PDF/A-1 reports a widget with no appearance under 6.9, not the appearance
                // clause.
                check.Fail("annotation-appearance", standard.Part == 1 ? "6.9" : clause, $"A {subtype} annotation has no appearance stream (/AP).", found.Page, found.Id);
            }

            return;
        }

        // Any key besides /N fails, /D and /R included.
        if (appearance.Keys.Any(static k => !k.Equals(Cos.N)))
        {
            check.Fail("annotation-appearance", clause, $"The appearance dictionary of a {subtype} annotation has entries other than /N.", found.Page, found.Id);
        }

        // Also true when /N is present but does not resolve.
        if (ValidationRun.SafeResolve(appearance[Cos.N]) is not { } normal)
        {
            check.Fail("annotation-appearance", clause, $"The appearance dictionary of a {subtype} annotation has no /N.", found.Page, found.Id);

            return;
        }

        // A button field's /N is a dictionary of states; every other /N is a stream.
        var buttonField = subtype == "Widget" && FieldType(dictionary) == "Btn";

        if (buttonField && normal is not PdfDictionary)
        {
            check.Fail("annotation-appearance", clause, "The /N appearance of a button is not a dictionary of states.", found.Page, found.Id);
        }
        else if (!buttonField && normal is not PdfStream)
        {
            check.Fail("annotation-appearance", clause, $"The /N appearance of a {subtype} annotation is not a stream.", found.Page, found.Id);
        }
    }

    /// <summary>The /FT of a form field, inherited from an ancestor when not set on the field itself.</summary>
    internal static string? FieldType(PdfDictionary field)
    {
        PdfDictionary? current = field;

        // The depth bound stops a /Parent cycle; past it, or at the root, the type is null.
        for (var depth = 0; current is not null && depth < MaxWalkDepth; depth++)
        {
            if (Cos.Text(current.Get(Cos.FT)) is { } type)
            {
                return type;
            }

            current = current.GetDictionary(Cos.Parent);
        }

        return null;
    }

    private static void CheckAnnotationActions(Checker check, Found found, string? subtype)
    {
        var standard = check.Standard;
        var dictionary = found.Dictionary;

        if (subtype == "Widget")
        {
            // In PDF/A-1 a widget's /A is reported below with its own message instead.
            if (dictionary.ContainsKey(Cos.A) && standard.Part > 1)
            {
                check.Fail("widget-action", standard.Clause("6.6.1", "6.4.1", "6.4.1"), "A widget annotation has an action (/A).", found.Page, found.Id);
            }

            // Part 4 allows widget /AA.
            if (dictionary.ContainsKey(Cos.AA) && standard.Part < 4)
            {
                check.Fail("widget-action", standard.Clause("6.6.2", "6.4.1", "6.4.1"), "A widget annotation has additional actions (/AA).", found.Page, found.Id);
            }

            if (standard.Part == 1 && dictionary.ContainsKey(Cos.A))
            {
                check.Fail("widget-action", "6.6.1", "A form field performs an action (/A on its widget).", found.Page, found.Id);
            }
        }
        else if (standard.Part == 4 && dictionary.GetDictionary(Cos.AA) is { } annotationActions)
        {
            CheckAdditionalActions4(check, annotationActions, $"A {subtype} annotation", found.Page, found.Id);
        }
    }

    /// <summary>ISO 19005-4 6.6.3: an additional-actions dictionary may hold only the allowed triggers.</summary>
    private static void CheckAdditionalActions4(Checker check, PdfDictionary actions, string owner, int? page, PdfObjectId? id)
    {
        var keys = actions.Keys.Select(static k => k.ToString()).Where(static k => !AllowedAdditionalActions4.Contains(k)).ToList();

        if (keys.Count > 0)
        {
            check.Fail("additional-actions", "6.6.3", $"{owner} has additional actions for the trigger(s) {string.Join(", ", keys)}.", page, id);
        }
    }

    private static void CheckActions(Checker check)
    {
        var standard = check.Standard;
        var run = check.Run;
        var catalog = run.Catalog;
        var clause = standard.Clause("6.6.1", "6.5.1", "6.6.1");

        if (catalog.GetDictionary(Cos.AA) is { } additionalActions)
        {
            // Before part 4 any catalog /AA fails, whatever its triggers.
            if (standard.Part < 4)
            {
                check.Fail("additional-actions", standard.Clause("6.6.2", "6.5.2", "6.6.3"), "The catalog has additional actions (/AA).");
            }
            else
            {
                CheckAdditionalActions4(check, additionalActions, "The catalog", null, null);
            }
        }

        foreach (var page in run.Pages)
        {
            if (page.Dictionary.GetDictionary(Cos.AA) is { } pageActions)
            {
                // PDF/A-1 puts no rule on page /AA here.
                if (standard.Part is 2 or 3)
                {
                    check.Fail("additional-actions", "6.5.2", "A page has additional actions (/AA).", page.Number, page.Id);
                }
                else if (standard.Part == 4)
                {
                    CheckAdditionalActions4(check, pageActions, "A page", page.Number, page.Id);
                }
            }
        }

        // Document-level JavaScript lives in the name dictionary, where no action
        // dictionary refers to it, so it is checked here directly.
        if (standard.Part < 4 && catalog.GetDictionary(Cos.Names)?.ContainsKey(Cos.JavaScript) == true)
        {
            check.Fail("action-type", clause, "The document has JavaScript (/JavaScript in the name dictionary).");
        }

        foreach (var (action, id) in FindActions(run))
        {
            var type = Cos.Text(action.Get(Cos.S));

            if (!IsActionAllowed(standard, type))
            {
                check.Fail("action-type", clause, $"{standard.Name} does not allow {type} actions.", id: id);
            }
            else if (type == "Named" && Cos.Text(action.Get(Cos.N)) is { } name && !AllowedNamedActions.Contains(name))
            {
                check.Fail("action-named", clause, $"The named action {name} is not allowed; only NextPage, PrevPage, FirstPage and LastPage are.", id: id);
            }
        }

        if (standard.Part < 4)
        {
            foreach (var (field, id) in Fields(run))
            {
                // /A on a field fails only from part 2. In PDF/A-1 the widget check above reports
                // it.
                if (field.ContainsKey(Cos.AA) || (standard.Part > 1 && field.ContainsKey(Cos.A)))
                {
                    check.Fail("field-action", standard.Clause("6.6.2", "6.4.1", "6.4.1"), "A form field has an action (/A or /AA).", id: id);
                }
            }
        }
    }

    /// <summary>The action dictionaries of the document, with the object each was found in.</summary>
    internal static List<(PdfDictionary Action, PdfObjectId? Id)> FindActions(ValidationRun run)
    {
        var actions = new List<(PdfDictionary, PdfObjectId?)>();
        // Reference equality lets a dictionary reached by several paths, or through a cycle, be
        // walked once. It keeps the id of its first visit.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);

        void visit(PdfObject? node, PdfObjectId? id, PdfName? key, int depth, bool trigger = false)
        {
            // A /Next chain may also be an array of actions, each of them a candidate.
            if (key?.Equals(Cos.Next) == true && depth <= MaxWalkDepth && ValidationRun.SafeResolve(node) is PdfArray chain)
            {
                foreach (var item in chain)
                {
                    visit(item, null, key, depth + 1);
                }
                return;
            }

            // The depth test comes before seen.Add, so a dictionary cut off deep down can still be
            // walked when reached higher up.
            if (ValidationRun.SafeResolve(node) is not PdfDictionary dictionary || depth > MaxWalkDepth || !seen.Add(dictionary))
            {
                return;
            }

            // Every root counts as a candidate, as does any value under /A, /D, /OpenAction or
            // /Next, or a trigger of an /AA dictionary. A candidate without /S passes IsActionAllowed.
            if (key is null || trigger || key.Equals(Cos.A) || key.Equals(Cos.D) || key.Equals(Cos.OpenAction) || key.Equals(Cos.Next))
            {
                actions.Add((dictionary, id));
            }

            foreach (var (k, value) in dictionary)
            {
                // Nested dictionaries get no id. An indirect one reached through a reference
                // before its own root entry is recorded without one.
                visit(value, null, k, depth + 1, key?.Equals(Cos.AA) == true);
            }
        }

        foreach (var (id, value) in run.Reachable)
        {
            // Only a stream's dictionary is walked, never its data.
            visit(value is PdfStream s ? s.Dictionary : value, id, null, 0);
        }

        // The catalog is walked too in case it is not among the reachable objects. If it was, seen
        // makes this a no-op.
        visit(run.Catalog, null, null, 0);

        return actions;
    }
}
