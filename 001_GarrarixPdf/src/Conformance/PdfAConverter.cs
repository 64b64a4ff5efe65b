/*
 * Brings a parsed PDF toward a chosen PDF/A part by changing its object graph in place, and
 * returns one human-readable line for each change. Apply builds a single ValidationRun over the
 * file and passes it through a fixed series of fix steps: fonts, output intent, device colours,
 * catalog, structure types, actions, annotations, graphics, optional transparency removal, LZW
 * streams, embedded files, XMP metadata, and file identifier. All steps share that run's catalog,
 * page list, content inventory and object table, and they write into one shared change list. The
 * order matters because later steps depend on what earlier ones produced, and the identifier step
 * hashes the metadata that the metadata step has just written.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Rewrites a parsed <see cref="PdfFile"/> so that it satisfies the chosen PDF/A level.
/// Each change is described in the returned list.
/// </summary>
internal static partial class PdfAConverter
{
    // Annotation flag bit values (ISO 32000, table 165).
    private const int FlagPrint = 1 << 2;

    // XMP namespaces the metadata step names.
    private const string PdfaIdNamespace = "http://www.aiim.org/pdfa/ns/id/";
    private const string DublinCoreNamespace = "http://purl.org/dc/elements/1.1/";
    private const string AdobePdfNamespace = "http://ns.adobe.com/pdf/1.3/";
    private const string PdfaExtensionNamespace = "http://www.aiim.org/pdfa/ns/extension/";

    /// <summary>
    /// Returns the change list; an empty list can mean that nothing needed fixing or that the file
    /// is encrypted. The target's Part (1 to 4) and options decide which steps run and how far each
    /// one goes.
    /// </summary>
    public static List<string> Apply(PdfFile file, PdfAConformance target, PdfAConversionOptions options)
    {
        var changes = new List<string>();
        // Nothing at all is changed for an encrypted file, so the caller gets back the file
        // untouched along with an empty list.
        if (file.IsEncrypted) return changes; // mutations cannot be written back encrypted

        // Appearance generation happens before the ValidationRun is constructed, so the run is
        // built over a file that already contains the generated appearances.
        if (options.GenerateAppearances)
            MissingAppearances.Generate(file, target, changes);

        // This one run object is shared by every step that follows, and each step changes its
        // dictionaries in place.
        var run = new ValidationRun(file, 100, false);
        FixFonts(run, target, options, changes);
        FixOutputIntent(run, options, changes);
        FixDeviceColors(run, options, changes);
        FixCatalog(run, target, changes);
        FixStructureTypes(run, target, changes);
        FixActions(run, target, changes);
        FixAnnotations(run, target, changes);
        FixGraphics(run, target, changes);
        // Transparency is removed only for PDF/A-1, and only when the caller opts in; other parts
        // leave soft masks, blend modes and groups as they are.
        if (target.Part == 1 && options.RemoveTransparency)
            RemoveTransparency(run, changes);
        FixStreams(run, changes);
        FixEmbeddedFiles(run, target, options, changes);
        FixMetadata(run, target, options, changes);
        FixIdentifier(run, changes);
        return changes;
    }

    // -- fonts --

    private static void FixFonts(ValidationRun run, PdfAConformance target,
        PdfAConversionOptions options, List<string> changes)
    {
        // The external font repair runs only when the caller supplies a resolver or at least one
        // replacement. The CIDSet and ToUnicode passes below run either way.
        if (options.FontResolver is not null || options.FontReplacements is { Count: > 0 })
        {
            // For PDF/A-1 the repair is asked to embed bare CFF and to write CIDSets; for later
            // parts both are turned off.
            var result = PdfFonts.Fix(run, options.FontResolver, options.FontReplacements, new PdfFontFixOptions
            {
                IgnoreEmbeddingRestrictions = options.IgnoreFontEmbeddingRestrictions,
                BareCff = target.Part == 1,
                WriteCidSet = target.Part == 1,
            });
            changes.AddRange(result.Changes);
        }

        // Every font the content inventory found gets the per-part additions: a CIDSet for part 1,
        // and a ToUnicode map when the target requires Unicode.
        foreach (var entry in run.Content.Fonts.Values)
        {
            var font = entry.Font;
            if (target.Part == 1)
                AddCidSet(run, font, changes);
            if (target.RequiresUnicode)
                AddToUnicode(run, font, changes);
        }
    }

    /// <summary>Adds missing <c>/CIDSet</c> entries to embedded subset fonts.</summary>
    internal static void AddCidSets(ValidationRun run, List<string> changes)
    {
        // Unlike FixFonts, this entry point adds CIDSets for every font without checking the
        // target part.
        foreach (var entry in run.Content.Fonts.Values)
            AddCidSet(run, entry.Font, changes);
    }

    /// <summary>
    /// Only Type0 subset fonts with a descriptor and no CIDSet yet are handled; any other font
    /// returns without a change.
    /// </summary>
    internal static void AddCidSet(ValidationRun run, PdfDictionary font, List<string> changes)
    {
        if (Cos.Text(font.Get(PdfName.Subtype)) != "Type0") return;
        var descriptor = EmbeddedFontProgram.Descriptor(font);
        if (descriptor is null || descriptor.ContainsKey(Cos.CIDSet)) return;
        var baseFont = Cos.Text(font.Get(Cos.BaseFont));
        // A subset name carries a six-character tag and a plus sign before the real name, so
        // "ABCDEF+Name" passes this check and "Helvetica" does not.
        if (baseFont is not { Length: > 7 } || baseFont[6] != '+') return; // not a subset
        var cids = ProgramCids(font, descriptor);
        // A null or empty CID list means the program's glyphs could not be determined, so no
        // bitmap is written.
        if (cids is not { Count: > 0 }) return;
        int maxCid = cids.Max();
        // The bitmap holds one bit per CID from 0 to maxCid, with the most significant bit first.
        // Example: maxCid 9 gives (9+8)/8 = 2 bytes, and CID 9 sets bit 0x80 >> 1 = 0x40 in byte
        // 1.
        var bitmap = new byte[(maxCid + 8) / 8];
        foreach (int cid in cids)
            bitmap[cid / 8] |= (byte)(0x80 >> (cid % 8));
        // The bitmap is deflated into a new indirect stream, and the descriptor points to it.
        descriptor[Cos.CIDSet] = run.File.Objects.Add(new PdfStream(new PdfDictionary
        {
            [PdfName.Filter] = Cos.FlateDecode,
        }, PdfFonts.Deflate(bitmap)));
        changes.Add($"{baseFont}: added the /CIDSet PDF/A-1 requires for font subsets");
    }

    /// <summary>The CIDs the embedded program provides glyphs for.</summary>
    internal static List<int>? ProgramCids(PdfDictionary font, PdfDictionary descriptor)
    {
        // A program that EmbeddedFontProgram can load supplies its CIDs directly; the CFF charset
        // path is used only as the fallback.
        var program = EmbeddedFontProgram.Load(font);
        if (program is not null) return program.CidsWithGlyphs();

        // A bare CFF program (FontFile3): its charset maps glyph index to CID.
        var file3 = descriptor.GetStream(Cos.FontFile3);
        if (file3 is null) return null;
        try
        {
            // For a CID-keyed CFF, the charset's CIDs are the ones that have glyphs. A name-keyed
            // CFF gives null, so no CIDSet is built from it.
            var cff = new Fonts.Cff.CffFont(file3.ReadDecoded().ToArray(), false);
            return cff.IsCidKeyed ? [.. cff.ReadCids()] : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException
            or ArgumentOutOfRangeException or NotSupportedException)
        {
            // A malformed CFF is treated the same as a missing program, so the font is left
            // without a CIDSet rather than making the conversion fail.
            return null;
        }
    }

    /// <summary>Adds a generated <c>/ToUnicode</c> map to a simple font, built from the
    /// text its decoder gives for each code.</summary>
    internal static void AddToUnicode(ValidationRun run, PdfDictionary font, List<string> changes)
    {
        // Only simple fonts of these three subtypes are handled, and a font that already has a
        // ToUnicode entry is left alone.
        string? subtype = Cos.Text(font.Get(PdfName.Subtype));
        if (subtype is not ("Type1" or "TrueType" or "MMType1")
            || font.ContainsKey(Cos.ToUnicode)) return;

        var decoder = PdfFontDecoder.Load(font);
        // Simple fonts use one-byte codes, so the decoder is asked for the text of all 256 codes
        // from 0 to 255.
        var texts = new string[256];
        for (int code = 0; code < 256; code++)
            texts[code] = decoder.GetText(code);
        // When no code yields any text, a CMap would carry nothing, so none is added.
        if (!texts.Any(t => t is { Length: > 0 })) return;

        font[Cos.ToUnicode] = run.File.Objects.Add(new PdfStream(new PdfDictionary
        {
            [PdfName.Filter] = Cos.FlateDecode,
        }, PdfFonts.Deflate(PdfFonts.ToUnicode(texts))));
        changes.Add($"{Cos.Text(font.Get(Cos.BaseFont))}: added a ToUnicode CMap");
    }

    // -- output intent --

    private static void FixOutputIntent(ValidationRun run, PdfAConversionOptions options, List<string> changes)
    {
        var catalog = run.Catalog;
        // An existing GTS_PDFA1 intent counts only when the run found a profile for it; an intent
        // that names the subtype but has no profile gets replaced.
        if (run.OutputIntents.PdfA.Any(e => e.Profile is not null && e.Dict.Get(Cos.S) is PdfName name
                                            && name.Equals(Cos.GtsPdfa1)))
            return;

        // With no profile in the options, the built-in sRGB profile is used, and the condition
        // name defaults to match it; a caller profile without a name is labelled "Custom".
        var profile = options.OutputIntentProfile.IsEmpty
            ? SrgbProfile.Bytes : options.OutputIntentProfile;
        var header = IccHeader.TryRead(profile.Span);
        string condition = options.OutputConditionIdentifier
                           ?? (options.OutputIntentProfile.IsEmpty ? "sRGB IEC61966-2.1" : "Custom");

        // /N is the component count from the ICC header. When the header cannot be read or gives
        // zero, it falls back to 3.
        var stream = new PdfStream(new PdfDictionary
        {
            [Cos.N] = PdfInteger.Of(header?.Components is > 0 and var n ? n : 3),
            [PdfName.Filter] = Cos.FlateDecode,
        }, PdfFonts.Deflate(profile.Span));

        var intent = new PdfDictionary
        {
            [PdfName.Type] = Cos.OutputIntent,
            [Cos.S] = Cos.GtsPdfa1,
            [Cos.OutputConditionIdentifier] = new PdfString(condition),
            [Cos.RegistryName] = new PdfString("http://www.color.org"),
            [Cos.Info] = new PdfString(condition),
            [Cos.DestOutputProfile] = run.File.Objects.Add(stream),
        };

        // A catalog without /OutputIntents gets a new array. An existing array first loses its
        // GTS_PDFA1 entries, walking from the end so RemoveAt does not shift entries that have not
        // been checked yet.
        var intents = catalog.GetArray(Cos.OutputIntents);
        if (intents is null)
        {
            intents = [];
            catalog[Cos.OutputIntents] = intents;
        }
        else
        {
            // Drop intents that declared themselves PDF/A but carry no usable profile.
            for (int index = intents.Count - 1; index >= 0; index--)
                if (ValidationRun.SafeResolve(intents[index]) is PdfDictionary d && d.GetName(Cos.S)?.Equals(Cos.GtsPdfa1) == true)
                    intents.RemoveAt(index);
        }
        intents.Insert(0, run.File.Objects.Add(intent)); // PDF/A wants the defining intent first
        changes.Add($"added the output intent {condition}");
    }

    // -- catalog --

    private static void FixCatalog(ValidationRun run, PdfAConformance target, List<string> changes)
    {
        var catalog = run.Catalog;

        // Example: for part 4, /Version 2.0 stays and 1.7 goes. For parts 2 and 3, only 1.7 stays.
        // For part 1, any /Version is removed.
        if (catalog.Get(PdfName.Version) is PdfName version)
        {
            if (target.Part == 4 ? !version.ToString().StartsWith('2') : version.ToString() != "1.7" || target.Part == 1)
                Remove(catalog, PdfName.Version, $"removed the catalog /Version {version}; the header names {target.Version}");
        }

        // Optional content.
        if (target.Part == 1)
        {
            // Part 1 removes optional content entirely. Later parts keep it but repair the
            // configuration names below.
            Remove(catalog, Cos.OCProperties, "removed optional content (/OCProperties), which PDF/A-1 does not allow; all content is now visible");
        }
        else if (catalog.GetDictionary(Cos.OCProperties) is { } oc)
        {
            // The default configuration /D is placed first, so index 0 is the one that receives
            // the name "Default".
            var configurations = new List<PdfDictionary>();
            if (oc.GetDictionary(Cos.D) is { } defaults) configurations.Add(defaults);
            if (oc.GetArray(Cos.Configs) is { } others)
                configurations.AddRange(others.Select(ValidationRun.SafeResolve).OfType<PdfDictionary>());

            // Configurations need unique names.
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < configurations.Count; index++)
            {
                var configuration = configurations[index];
                // A configuration gets a new name when it has none, or when its name repeats one
                // seen earlier in the list.
                if (configuration.Get(Cos.Name) is not PdfString value || !names.Add(value.ToText()))
                {
                    // Primes are appended until the name is unused. Example: if a configuration is
                    // already named "Default", the unnamed default becomes "Default'".
                    var name = index == 0 ? "Default" : string.Create(CultureInfo.InvariantCulture, $"Configuration {index + 1}");
                    while (!names.Add(name)) name += "'";
                    configuration[Cos.Name] = new PdfString(name);
                    changes.Add($"named the optional content configuration '{name}'");
                }

                // OptionalContentUsage.Remove runs only for parts 2 and 3, and its description is
                // logged only when it returns one.
                if (target.Part is 2 or 3 && OptionalContentUsage.Remove(configuration) is { } usage)
                    changes.Add(usage);
            }
        }

        if (target.Part > 1)
        {
            Remove(catalog, Cos.Requirements, "removed /Requirements from the catalog");
            Remove(catalog, Cos.NeedsRendering, "removed /NeedsRendering from the catalog");
            if (catalog.GetDictionary(Cos.Names) is { } names)
                Remove(names, Cos.AlternatePresentations, "removed /AlternatePresentations");
            foreach (var page in run.Pages)
                Remove(page.Dictionary, Cos.PresSteps, $"removed /PresSteps from page {page.Number}");
            if (catalog.GetDictionary(Cos.Perms) is { } perms)
                foreach (var key in perms.Keys.Where(k => !k.Equals(Cos.DocMDP) && (target.Part == 4 || !k.Equals(Cos.UR3))).ToList())
                    Remove(perms, key, $"removed /{key} from the permissions dictionary");
        }

        if (catalog.GetDictionary(Cos.AcroForm) is { } acroForm)
        {
            // Only a true /NeedAppearances is removed; a false value stays.
            if (acroForm.Get(Cos.NeedAppearances) is PdfBoolean need && need.Value)
                Remove(acroForm, Cos.NeedAppearances, "removed /NeedAppearances from the interactive form");
            if (target.Part > 1)
                Remove(acroForm, Cos.XFA, "removed the XFA form data; the AcroForm fields stay");
        }

        // A change is logged only when the key was actually present, so repeated runs do not
        // report work they did not do.
        void Remove(PdfDictionary dictionary, PdfName key, string what)
        {
            if (dictionary.Remove(key)) changes.Add(what);
        }
    }

    private static void FixActions(ValidationRun run, PdfAConformance target, List<string> changes)
    {
        var catalog = run.Catalog;
        // Document-level JavaScript is removed for parts 1 to 3; part 4 keeps it.
        if (target.Part < 4 && catalog.GetDictionary(Cos.Names) is { } names && names.Remove(Cos.JavaScript))
            changes.Add("removed the document JavaScript");
        // Catalog additional actions are removed entirely below part 4. Pages lose all of theirs
        // only for parts 2 and 3. Part 4 instead removes individual events inside
        // FixAdditionalActions.
        FixAdditionalActions(catalog, target, target.Part < 4, "the catalog", changes);

        foreach (var page in run.Pages)
            FixAdditionalActions(page.Dictionary, target, target.Part is 2 or 3, $"page {page.Number}", changes);
        foreach (var (field, _) in PdfARules.Fields(run))
        {
            if (target.Part < 4 && field.Remove(Cos.AA)) changes.Add("removed additional actions from a form field");
            if (target.Part < 4 && field.Remove(Cos.A)) changes.Add("removed an action from a form field");
        }
        foreach (var annotation in run.Content.Annotations)
        {
            var annot = annotation.Dictionary;
            // Widgets always lose /A. Their /AA is kept only for part 4. Other annotations go
            // through the per-event filter, which changes only part 4.
            if (Cos.Text(annot.Get(PdfName.Subtype)) == "Widget")
            {
                if (annot.Remove(Cos.A)) changes.Add($"removed an action from a widget on page {annotation.Page}");
                if (target.Part < 4 && annot.Remove(Cos.AA)) changes.Add($"removed additional actions from a widget on page {annotation.Page}");
            }
            else FixAdditionalActions(annot, target, false, $"an annotation on page {annotation.Page}", changes);
        }

        // Outlines, link and widget actions: whatever target does not allow goes.
        var forbidden = PdfARules.FindActions(run).Where(a => !IsAllowed(target, a.Item1)).Select(a => a.Item1)
                         .ToHashSet<PdfDictionary>(ReferenceEqualityComparer.Instance); // distinct references, no value hashing
        if (forbidden.Count == 0) return;
        int removed = 0;
        // Every reachable object is searched, with streams searched through their dictionaries.
        // ToList snapshots the entries before Unlink starts changing dictionaries.
        foreach (var (_, value) in run.Reachable.ToList())
            removed += Unlink(value is PdfStream stream ? stream.Dictionary : value, forbidden, 0);
        // The catalog is searched directly as well, so a forbidden /OpenAction is found.
        removed += Unlink(catalog, forbidden, 0); // /OpenAction lives on the catalog
        if (removed > 0)
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"removed {removed} action(s) {target.Name} does not allow"));
    }

    private static bool IsAllowed(PdfAConformance target, PdfDictionary action)
    {
        string? type = Cos.Text(action.Get(Cos.S));
        if (!PdfARules.IsActionAllowed(target, type)) return false;
        // Named actions pass only when they go to the next, previous, first or last page, even if
        // the target allows Named actions in general. Any other name is removed.
        return type != "Named" || Cos.Text(action.Get(Cos.N)) is "NextPage" or "PrevPage" or "FirstPage" or "LastPage";
    }

    /// <summary>Removes every reference to a forbidden action from a dictionary tree and
    /// returns how many went.</summary>
    private static int Unlink(PdfObject value, HashSet<PdfDictionary> forbidden, int depth)
    {
        // Recursion stops past depth 64. Arrays are searched item by item, and scalars count as
        // zero removals.
        if (depth > 64 || value is not PdfDictionary dictionary)
        {
            return value is PdfArray array && depth <= 64
                ? array.Sum(item => Unlink(item, forbidden, depth + 1)) : 0;
        }

        int removed = 0;
        // Entries are snapshotted so that removing a key does not disturb the enumeration.
        foreach (var (key, value2) in dictionary.ToList())
        {
            // /A, /OpenAction and a single /Next that resolve to a forbidden action are dropped,
            // and the rest of that entry is skipped.
            if ((key.Equals(Cos.A) || key.Equals(Cos.OpenAction) || key.Equals(Cos.Next))
                && ValidationRun.SafeResolve(value2) is PdfDictionary single && forbidden.Contains(single))
            {
                dictionary.Remove(key);
                removed++;
                continue;
            }
            // A /Next chain is filtered from the end so that RemoveAt leaves the indices still to
            // be checked unchanged.
            if (key.Equals(Cos.Next) && ValidationRun.SafeResolve(value2) is PdfArray chain)
            {
                for (int index = chain.Count - 1; index >= 0; index--)
                    if (ValidationRun.SafeResolve(chain[index]) is PdfDictionary item && forbidden.Contains(item))
                    {
                        chain.RemoveAt(index); removed++;
                    }
            }
            else if (key.Equals(Cos.AA) && ValidationRun.SafeResolve(value2) is PdfDictionary aa)
            {
                foreach (var (event_, handler) in aa.ToList())
                    if (ValidationRun.SafeResolve(handler) is PdfDictionary d && forbidden.Contains(d)) { aa.Remove(event_); removed++; }
            }
            // Only direct values are searched further; indirect objects are reached through
            // run.Reachable instead.
            if (value2 is not PdfReference) removed += Unlink(value2, forbidden, depth + 1);
        }
        return removed;
    }

    /// <summary>Clears additional action events the target forbids on one dictionary. For
    /// PDF/A-4 only the events the standard does not allow go.</summary>
    private static void FixAdditionalActions(PdfDictionary owner, PdfAConformance target, bool removeAll,
        string where, List<string> changes)
    {
        var aa = owner.GetDictionary(Cos.AA);
        if (aa is null) return;
        // When removeAll is set, the whole /AA entry goes. Otherwise, every part except 4 leaves
        // /AA untouched.
        if (removeAll)
        {
            owner.Remove(Cos.AA);
            changes.Add($"removed the additional actions of {where}");
            return;
        }
        if (target.Part != 4) return;
        // For part 4, events other than E, X, D, U, Fo and Bl are removed one by one, and each
        // removal is logged.
        foreach (var key in aa.Keys.Where(static k => k.ToString() is not ("E" or "X" or "D" or "U" or "Fo" or "Bl")).ToList())
        {
            aa.Remove(key);
            changes.Add($"removed the /{key} additional action of {where}");
        }
    }

    // -- annotations --

    private static void FixAnnotations(ValidationRun run, PdfAConformance target, List<string> changes)
    {
        // These are the flag bits the target forbids; they are cleared wherever an annotation's
        // flags are rewritten.
        int forbiddenFlags = PdfARules.ForbiddenFlags(target);
        var removed = new List<string>();
        foreach (var page in run.Pages)
        {
            var annots = page.Dictionary.GetArray(Cos.Annots);
            if (annots is null) continue;
            // The Annots array is walked from the end so that RemoveAt does not skip the next
            // annotation.
            for (int index = annots.Count - 1; index >= 0; index--)
            {
                if (ValidationRun.SafeResolve(annots[index]) is not PdfDictionary annot) continue;
                string? subtype = Cos.Text(annot.Get(PdfName.Subtype));
                // An annotation is removed only when the target disallows its type and it is one
                // of these five multimedia or 3D types.
                if (!PdfARules.IsAnnotationTypeAllowed(target, subtype)
                    && subtype is "Sound" or "Movie" or "Screen" or "3D" or "RichMedia")
                {
                    annots.RemoveAt(index);
                    removed.Add($"{subtype} (page {page.Number})");
                    continue;
                }

                // PDF/A documents are printable: present every visual annotation. Pop-ups and,
                // for PDF/A-4, zero-size annotations are exempt.
                bool exempt = subtype == "Popup" || (target.Part == 4 && PdfARules.IsZeroSize(annot));
                // Flags are checked when /F exists, when the target is part 1, or when the
                // annotation is not exempt. An exempt annotation with no /F is left without one.
                if (annot.TryGetInteger(Cos.AnnotF, out long flags) || target.Part == 1 || !exempt)
                {
                    if ((flags & FlagPrint) == 0 || (flags & forbiddenFlags) != 0)
                    {
                        // The Print bit is set and forbidden bits are cleared. Example: /F 0 with
                        // no forbidden bits becomes 4.
                        annot[Cos.AnnotF] = PdfInteger.Of((flags | FlagPrint) & ~forbiddenFlags);
                        changes.Add($"set a {subtype} annotation on page {page.Number} to print and show");
                    }
                }

                // PDF/A-1 requires annotation /CA to be 1, so any other constant opacity is
                // replaced.
                if (target.Part == 1 && Cos.Number(annot.Get(Cos.CA)) is { } alpha && alpha != 1)
                {
                    annot[Cos.CA] = PdfInteger.Of(1);
                    changes.Add($"made a {subtype} annotation on page {page.Number} opaque");
                }

                // The standards want only a normal appearance.
                if (annot.GetDictionary(Cos.AP) is { } appearance && appearance.ContainsKey(Cos.N))
                    foreach (var sub in appearance.Keys.Where(static k => !k.Equals(Cos.N)).ToList())
                    {
                        appearance.Remove(sub);
                        changes.Add($"removed the /{sub} appearance of a {subtype} annotation on page {page.Number}");
                    }
            }
        }
        if (removed.Count > 0)
            changes.Add($"removed annotations {target.Name} does not allow: " + string.Join(", ", removed));
    }

    // -- graphics --

    private static void FixGraphics(ValidationRun run, PdfAConformance target, List<string> changes)
    {
        var content = run.Content;
        foreach (var image in content.Images)
        {
            var dictionary = image.Dictionary;
            // Only a true /Interpolate is rewritten; false or absent values are left unchanged.
            if (dictionary.Get(Cos.Interpolate) is PdfBoolean ip && ip.Value)
            {
                dictionary[Cos.Interpolate] = PdfBoolean.False;
                changes.Add($"turned off image interpolation on page {image.Page}");
            }
            if (dictionary.Remove(Cos.Alternates))
                changes.Add($"removed alternate images on page {image.Page}");
            if (dictionary.Remove(Cos.OPI))
                changes.Add($"removed OPI information from an image on page {image.Page}");
            // Rendering intents other than the four standard ones are removed instead of being
            // replaced with one of them.
            if (Cos.Text(dictionary.Get(Cos.Intent)) is { } ri
                && ri is not ("RelativeColorimetric" or "AbsoluteColorimetric" or "Perceptual" or "Saturation"))
            {
                dictionary.Remove(Cos.Intent);
                changes.Add($"removed the unknown rendering intent {ri} from an image on page {image.Page}");
            }
        }

        foreach (var form in content.Forms)
        {
            if (form.Dictionary.Remove(Cos.OPI))
                changes.Add($"removed OPI information from a form on page {form.Page}");
            // The non-short-circuit | makes both removals run, so a form with both /PS and
            // /Subtype2 PS loses both. Part 4 keeps them.
            if (target.Part < 4 && (form.Dictionary.Remove(Cos.PS) | (Cos.Text(form.Dictionary.Get(Cos.Subtype2)) == "PS" && form.Dictionary.Remove(Cos.Subtype2))))
                changes.Add($"removed PostScript from a form on page {form.Page}");
        }

        foreach (var state in content.GraphicsStates)
        {
            var gs = state.Dictionary;
            if (gs.Remove(Cos.TR)) changes.Add($"removed a transfer function from a graphics state on page {state.Page}");
            // /TR2 stays only when it is the name /Default; any function or other name is replaced
            // with /Default.
            if (gs.ContainsKey(Cos.TR2) && !Cos.Default.Equals(gs.GetName(Cos.TR2)))
            {
                gs[Cos.TR2] = Cos.Default;
                changes.Add($"set /TR2 to /Default in a graphics state on page {state.Page}");
            }
            // /HTP is removed for parts 2 and 3, /HTO for part 4, and /HalftoneName for any part
            // above 1.
            if (target.Part is 2 or 3 && gs.Remove(Cos.HTP))
                changes.Add($"removed /HTP from a graphics state on page {state.Page}");
            if (target.Part == 4 && gs.Remove(Cos.HTO))
                changes.Add($"removed /HTO from a graphics state on page {state.Page}");
            if (target.Part > 1 && gs.GetDictionary(Cos.HT) is { } halftone
                && halftone.Remove(Cos.HalftoneName))
                changes.Add($"removed /HalftoneName from a halftone on page {state.Page}");
            if (Cos.Text(gs.Get(Cos.RI)) is { } ri
                && ri is not ("RelativeColorimetric" or "AbsoluteColorimetric" or "Perceptual" or "Saturation"))
            {
                gs.Remove(Cos.RI);
                changes.Add($"removed the unknown rendering intent {ri} from a graphics state on page {state.Page}");
            }
        }
    }

    // -- streams --

    private static void FixStreams(ValidationRun run, List<string> changes)
    {
        int reencoded = 0;
        foreach (var (id, value) in run.Reachable)
        {
            if (value is not PdfStream stream) continue;
            // PDF/A forbids LZW; re-compress those streams with Flate.
            if (PdfARules.Filters(stream.Dictionary).ToList() is not { Count: 1 } filters
                || filters[0] is not ("LZWDecode" or "LZW")) continue;
            byte[] data;
            // A stream that fails to decode is left as LZW rather than stopping the conversion.
            try { data = stream.ReadDecoded(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { continue; }
            // The new dictionary drops /DecodeParms and /Length, since they described the old LZW
            // data. Every other entry is copied.
            var dictionary = new PdfDictionary();
            foreach (var (key, val) in stream.Dictionary)
                if (!key.Equals(PdfName.DecodeParms) && !key.Equals(PdfName.Length))
                    dictionary[key] = val;
            dictionary[PdfName.Filter] = Cos.FlateDecode;
            // The new stream replaces the object under the same object number, so existing
            // references now point to the Flate version.
            run.File.Objects.Set(id.Number, new PdfStream(dictionary, PdfFonts.Deflate(data)));
            reencoded++;
        }
        if (reencoded > 0)
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"re-encoded {reencoded} LZW stream(s) with Flate"));
    }

    // -- embedded files (PDF/A-3) --

    private static void FixEmbeddedFiles(ValidationRun run, PdfAConformance target,
        PdfAConversionOptions options, List<string> changes)
    {
        PdfDictionary catalog = run.Catalog;

        // PDF/A-1 either removes attachments, when the option is set, or leaves them alone. None
        // of the associated-file rules below apply to part 1.
        if (target.Part == 1)
        {
            if (options.RemoveForbiddenAttachments)
            {
                if (catalog.GetDictionary(Cos.Names)?.Remove(Cos.EmbeddedFiles) == true)
                    changes.Add("removed the embedded files, which PDF/A-1 does not allow");
                foreach (var specification in run.FileSpecifications)
                    if (specification.Spec.Remove(Cos.EF))
                        changes.Add("removed an embedded file from a file specification");
            }
            return;
        }

        var associated = run.AssociatedFileSpecs;
        foreach (var fileSpecification in run.FileSpecifications)
        {
            var spec = fileSpecification.Spec;
            var embedded = spec.GetDictionary(Cos.EF);
            if (embedded is null) continue;

            // /UF and /F are each filled in from the other when only one is present. /F gets a
            // printable-ASCII copy of /UF.
            if (spec.Get(Cos.UF) is null && spec.Get(PdfName.F) is PdfString f)
            {
                spec[Cos.UF] = f;
                changes.Add($"added /UF to the file specification of {f.ToText()}");
            }
            else if (spec.Get(PdfName.F) is null && spec.Get(Cos.UF) is PdfString uf)
            {
                spec[PdfName.F] = new PdfString(Ascii(uf.ToText()));
                changes.Add($"added /F to the file specification of {uf.ToText()}");
            }

            // The label used in change messages comes from /UF, which the step above may just have
            // set.
            string name = (spec.Get(Cos.UF) as PdfString)?.ToText() ?? "an embedded file";
            if (target.RequiresAssociatedFiles)
            {
                // A missing or invalid MIME subtype on the embedded stream becomes
                // application/octet-stream.
                if (embedded.Get(PdfName.F) is PdfStream stream
                    && Cos.Text(stream.Dictionary.Get(PdfName.Subtype)) is var mime
                    && (mime is null || !PdfARules.IsMimeType(mime)))
                {
                    stream.Dictionary[PdfName.Subtype] = PdfName.Of("application/octet-stream");
                    changes.Add($"set the MIME type of {name} to application/octet-stream");
                }
                // When /Params has no string /ModDate, either because /Params is missing or
                // because its /ModDate is not a string, /Params is created if needed and given a
                // date.
                if (embedded.Get(PdfName.F) is PdfStream data && data.Dictionary.GetDictionary(Cos.Params)?.Get(Cos.ModDate) is not PdfString)
                {
                    var parameters = data.Dictionary.GetDictionary(Cos.Params);
                    if (parameters is null)
                    {
                        parameters = new PdfDictionary();
                        data.Dictionary[Cos.Params] = parameters;
                    }
                    parameters[Cos.ModDate] = new PdfString(PdfDateText.ToPdf(AttachmentDate(run, parameters, options)));
                    changes.Add($"set the modification date (/Params /ModDate) of {name}");
                }
                if (!spec.ContainsKey(Cos.AFRelationship))
                {
                    spec[Cos.AFRelationship] = Cos.Unspecified;
                    changes.Add($"set the /AFRelationship of {name} to /Unspecified");
                }
                // PDF/A-3 also wants associated files found in the document catalog.
                if (target.Part == 3 && !associated.Contains(spec))
                {
                    var af = catalog.GetArray(Cos.AF);
                    if (af is null)
                    {
                        af = [];
                        catalog[Cos.AF] = af;
                    }
                    // The attachment may come from a name tree; the catalog wants a
                    // reference to the indirect object itself.
                    af.Add(ReferenceTo(run, fileSpecification));
                    associated.Add(spec);
                    changes.Add($"associated {name} with the document (/AF in the catalog)");
                }
            }
        }
    }

    /// <summary>The modification date an attachment's parameters record, in order of preference:
    /// the conversion's chosen date, the attachment's own <c>/CreationDate</c>, the document
    /// information dictionary's <c>/ModDate</c>, the conversion's clock.</summary>
    private static DateTimeOffset AttachmentDate(ValidationRun run, PdfDictionary parameters, PdfAConversionOptions options)
    {
        // The option wins. Otherwise, the first of the two candidates that parses is used. The
        // clock, or the system clock when none is given, is the last resort.
        if (options.ModificationDate is { } chosen) return chosen;
        foreach (var candidate in new PdfObject?[]
        {
            parameters.Get(Cos.CreationDate),
            run.File.Trailer.GetDictionary(Cos.Info)?.Get(Cos.ModDate),
        })
            if (PdfDateText.Parse((candidate as PdfString)?.ToText()) is { } date) return date;
        return (options.Clock ?? TimeProvider.System).GetUtcNow();
    }

    /// <summary>An indirect reference to a file specification, the one it already has or a new
    /// one for an inline specification.</summary>
    private static PdfReference ReferenceTo(ValidationRun run, FileSpecEntry entry)
    {
        // A specification that is already indirect is referenced by its existing object number.
        if (entry.Id is { } id) return run.File.Objects.ReferenceTo(id.Number);
        // An inline specification is turned into an indirect object, and its original place in a
        // dictionary or array is rewritten to point to it, so both uses share one object.
        var reference = run.File.Objects.Add(entry.Spec);
        switch (entry.Container)
        {
            case PdfDictionary dictionary when entry.Key is not null:
                dictionary[entry.Key] = reference;
                break;
            case PdfArray array when entry.Index is >= 0 && entry.Index < array.Count:
                array[entry.Index] = reference;
                break;
        }
        return reference;
    }

    /// <summary>A printable-ASCII rendering of a file name, for a <c>/F</c> made of the
    /// <c>/UF</c> name.</summary>
    private static string Ascii(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (char character in text)
            builder.Append(character is >= ' ' and < (char)127 ? character : '_');
        return builder.ToString();
    }

    // -- metadata --

    private static void FixMetadata(ValidationRun run, PdfAConformance target,
        PdfAConversionOptions options, List<string> changes)
    {
        var file = run.File;
        var catalog = run.Catalog;
        var info = file.Trailer.GetDictionary(Cos.Info);

        if (options.ModificationDate is { } modificationDate)
        {
            // A missing information dictionary is created only below part 4, since part 4 removes
            // or reduces it at the end of this method.
            if (info is null && target.Part < 4)
            {
                info = new PdfDictionary();
                file.Trailer[Cos.Info] = file.Objects.Add(info);
            }
            if (info is not null)
                info[Cos.ModDate] = new PdfString(PdfDateText.ToPdf(modificationDate));
        }

        var xmp = run.Xmp;
        var writer = new XmpWriter();
        // The new packet starts with the pdfaid identification. /rev is written only for part 4.
        writer.Add(PdfaIdNamespace, "pdfaid", "part",
            target.Part.ToString(CultureInfo.InvariantCulture), XmpWriter.XmpKind.Simple);
        if (target.ConformanceValue is { } conformance)
            writer.Add(PdfaIdNamespace, "pdfaid", "conformance", conformance, XmpWriter.XmpKind.Simple);
        if (target.Part == 4)
            writer.Add(PdfaIdNamespace, "pdfaid", "rev", "2020", XmpWriter.XmpKind.Simple);

        // Mirror the document information dictionary into XMP, replacing stale XMP values.
        var described = new HashSet<(string Namespace, string Name)>
        {
            (PdfaIdNamespace, "part"), (PdfaIdNamespace, "conformance"),
            (PdfaIdNamespace, "rev"), (PdfaIdNamespace, "amd"),
            (PdfaIdNamespace, "corr"),
        };
        foreach (var (pdfKey, namespaceUri, property) in PdfARules.InfoMapping)
        {
            // The prefix follows the namespace, and any namespace other than Dublin Core or the
            // Adobe PDF one is written with the xmp prefix.
            string prefix = namespaceUri switch
            {
                DublinCoreNamespace => "dc",
                AdobePdfNamespace => "pdf",
                _ => "xmp",
            };
            described.Add((namespaceUri, property));
            string? value = (info?.Get(PdfName.Of(pdfKey)) as PdfString)?.ToText();
            if (pdfKey is "CreationDate" or "ModDate")
            {
                // Info dates are rewritten as ISO XMP dates, and an unparsable date gives no
                // value. A chosen modification date replaces /ModDate.
                value = PdfDateText.Parse(value) is { } stamp ? PdfDateText.ToIso(stamp) : null;
                if (pdfKey == "ModDate" && options.ModificationDate is { } chosenModificationDate)
                    value = PdfDateText.ToIso(chosenModificationDate);
            }
            else if (value is not null && XmpWriter.Sanitize(value) is var cleanValue && !ReferenceEquals(cleanValue, value))
            {
                // XMP text cannot carry NUL or most other control characters; the document
                // information entry follows it.
                info![PdfName.Of(pdfKey)] = new PdfString(cleanValue);
                changes.Add($"removed characters XML cannot carry from the document information entry /{pdfKey}");
                value = cleanValue;
            }
            // When info has no value, the old XMP value is reused. For Author this happens only
            // when the creator sequence holds exactly one item.
            value ??= pdfKey == "Author"
                ? xmp?.GetItems(namespaceUri, property) is { Count: 1 } items ? items[0] : null
                : xmp?.Get(namespaceUri, property);
            if (value is null) continue;
            // Title and Subject are written as language alternatives, Author as an ordered
            // sequence, and the rest as simple values.
            var kind = pdfKey switch
            {
                "Title" or "Subject" => XmpWriter.XmpKind.LangAlt,
                "Author" => XmpWriter.XmpKind.Seq,
                _ => XmpWriter.XmpKind.Simple,
            };
            writer.Add(namespaceUri, prefix, property, value, kind);
        }

        // Describe added properties in extension schemas (ISO 19005-2, clause 6.7.2.3): every
        // namespace used must be in a schema the packet declares.
        var schemaNamespaces = new HashSet<string>(StringComparer.Ordinal);
        // Caller properties are grouped by namespace and prefix, so each pair gets one extension
        // schema listing its property names once.
        foreach (var attachment in options.XmpProperties.GroupBy(
                     static p => (p.NamespaceUri, p.Prefix)))
        {
            var names = new List<string>();
            foreach (var property in attachment)
            {
                described.Add((property.NamespaceUri, property.Name));
                writer.Add(property.NamespaceUri, property.Prefix, property.Name, property.Value, XmpWriter.XmpKind.Simple);
                if (!names.Contains(property.Name)) names.Add(property.Name);
            }
            // PDF/A-4 leaves documents free of XMP extension schemas (clause 6.7.3).
            if (target.Part < 4
                && !XmpPacket.PredefinedNamespaces.Contains(attachment.Key.NamespaceUri)
                && schemaNamespaces.Add(attachment.Key.NamespaceUri))
                writer.AddExtensionSchema(attachment.Key.NamespaceUri, attachment.Key.Prefix, names);
        }

        // Producers ship properties from Adobe's pdf: schema beyond the predefined ones and do
        // not describe them; an extension schema here describes them.
        bool describedPdf = false;
        if (target.Part < 4)
        {
            // Properties in the pdf namespace that are already described by the old packet's
            // extension schemas are left out of the new schema.
            var described4 = xmp?.ExtensionPropertyNames(AdobePdfNamespace)
                             ?? new HashSet<string>(StringComparer.Ordinal);
            // Candidates come from both the old packet and the caller's properties. Only
            // non-predefined pdf-namespace names count, with duplicates removed ordinally.
            var undescribed = (xmp?.Properties() ?? [])
                .Concat(options.XmpProperties.Select(static p => (p.NamespaceUri, p.Name)))
                .Where(static p => p.Item1 == AdobePdfNamespace && !XmpPacket.IsPredefinedProperty(p.Item1, p.Item2))
                .Select(static p => p.Item2).Distinct(StringComparer.Ordinal).ToList()
                .Where(name => !described4.Contains(name))
                .ToList();
            if (undescribed.Count > 0)
            {
                describedPdf = true;
                writer.AddExtensionSchema(AdobePdfNamespace, "pdf", undescribed);
                changes.Add("described the XMP properties " + string.Join(", ",
                    undescribed.Select(static name => "pdf:" + name)) + " in a PDF/A extension schema");
            }
        }

        // Keep the document's own extension schemas (clause 6.7.3), except those for the
        // namespaces described above.
        if (schemaNamespaces.Count > 0 || describedPdf)
        {
            // The old schemas property is marked as already written, because KeepExtensionSchema
            // copies its entries into the new schema list. When no new schema is added, it goes
            // through the carry-over loops below instead.
            described.Add((PdfaExtensionNamespace, "schemas"));
            foreach (var (schemaNamespace, schemaElement) in xmp?.ExtensionSchemaItems() ?? [])
                if (schemaNamespace is null || !schemaNamespaces.Contains(schemaNamespace))
                    writer.KeepExtensionSchema(schemaElement);
        }

        if (xmp is not null)
        {
            // Old properties that are not already written and not under a newly described
            // namespace are kept when the target is part 4, the namespace is predefined, or the
            // old packet declared an extension schema for it.
            var declaredExtension = xmp.ExtensionNamespaces();
            // An ordinal SortedSet lists each dropped namespace once, in a stable order in the
            // change message.
            var dropped = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var (namespaceUri, prefix, localName, value) in xmp.AttributeProperties())
                if (!described.Contains((namespaceUri, localName)) && !schemaNamespaces.Contains(namespaceUri))
                {
                    if (target.Part == 4 || XmpPacket.PredefinedNamespaces.Contains(namespaceUri)
                                         || declaredExtension.Contains(namespaceUri))
                        writer.Add(namespaceUri, prefix, localName, value, XmpWriter.XmpKind.Simple);
                    else dropped.Add(namespaceUri);
                }
            // Element-form properties follow the same keep rule as the attribute-form ones above,
            // but are carried over as whole elements.
            foreach (var property in xmp.PropertyElements())
                if (!described.Contains((property.NamespaceURI, property.LocalName)) && !schemaNamespaces.Contains(property.NamespaceURI))
                    if (target.Part == 4 || XmpPacket.PredefinedNamespaces.Contains(property.NamespaceURI)
                                         || declaredExtension.Contains(property.NamespaceURI))
                        writer.Carry(property);
                    else dropped.Add(property.NamespaceURI);
            if (dropped.Count > 0)
                changes.Add("dropped XMP properties without a PDF/A extension schema: " + string.Join(", ", dropped));
        }

        var bytes = writer.ToArray();
        var metadata = new PdfStream(new PdfDictionary
        {
            [PdfName.Type] = PdfName.Metadata,
            [PdfName.Subtype] = Cos.XML,
        }, bytes);
        // An existing /Metadata reference keeps its object number and gets the new stream.
        // Otherwise, a new object is added and linked from the catalog.
        if (catalog[PdfName.Metadata] is PdfReference existing && file.Objects.Contains(existing.Id.Number))
            file.Objects.Set(existing.Id.Number, metadata);
        else
            catalog[PdfName.Metadata] = file.Objects.Add(metadata);
        changes.Add($"wrote XMP metadata identifying {target.Name}");

        // Part 4 keeps the info dictionary, reduced to /ModDate, only when the catalog has
        // /PieceInfo; otherwise the trailer entry is removed.
        if (target.Part == 4 && info is not null)
        {
            // ISO 19005-4, 6.1.3: the document information dictionary is replaced by XMP;
            // only /ModDate may remain, and only where /PieceInfo needs it.
            if (catalog.ContainsKey(Cos.PieceInfo))
            {
                foreach (var key in info.Keys.Where(static k => !k.Equals(Cos.ModDate)).ToList())
                    info.Remove(key);
                changes.Add("reduced the document information to /ModDate (PDF/A-4); its values are in the XMP metadata");
            }
            else
            {
                file.Trailer.Remove(Cos.Info);
                changes.Add("removed the document information dictionary (PDF/A-4); its values are in the XMP metadata");
            }
        }
    }

    // -- identifier --

    /// <summary>Adds a file identifier (ISO 32000, 14.4) when the trailer lacks one: the first
    /// 16 bytes of a SHA-256 digest over the file, its metadata and page content serve as
    /// both halves.</summary>
    internal static void FixIdentifier(ValidationRun run, List<string> changes)
    {
        var file = run.File;
        // An existing /ID is kept only when it is an array of exactly two strings; anything else
        // is replaced.
        if (file.Trailer.GetArray(PdfName.ID) is { Count: 2 } id
            && id.Get(0) is PdfString && id.Get(1) is PdfString) return;

        // The digest covers the file's original bytes, then the decoded catalog metadata stream,
        // then each page's decoded content streams in page order.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(file.Data.Span);
        if (run.Catalog.Get(PdfName.Metadata) is PdfStream metadataStream)
            hash.AppendData(run.Decode(metadataStream));
        foreach (var page in run.Pages)
        {
            // /Contents may be a single stream or an array of streams; entries in the array that
            // are not streams are skipped.
            if (ValidationRun.SafeResolve(page.Dictionary[PdfName.Contents]) is PdfStream contents)
                hash.AppendData(run.Decode(contents));
            else if (ValidationRun.SafeResolve(page.Dictionary[PdfName.Contents]) is PdfArray contentArray)
                foreach (PdfObject item in contentArray)
                    if (ValidationRun.SafeResolve(item) is PdfStream part)
                        hash.AppendData(run.Decode(part));
        }
        // The SHA-256 digest is 32 bytes, and its first 16 bytes become one string used for both
        // /ID entries.
        var digest = new PdfString(hash.GetHashAndReset()[..16].ToArray(), true);
        file.Trailer[PdfName.ID] = new PdfArray { digest, digest };
        changes.Add("added a file identifier (/ID)");
    }

    internal static void CheckOptions(PdfAConversionOptions options)
    {
        // An empty CMYK profile is allowed and means "none". A non-empty one must have a readable
        // ICC header with colour space CMYK, or an ArgumentException is thrown.
        if (!options.DeviceCmykProfile.IsEmpty
            && (IccHeader.TryRead(options.DeviceCmykProfile.Span) is not { } header || header.ColorSpace != "CMYK"))
            throw new ArgumentException("PdfAConversionOptions.DeviceCmykProfile is not a CMYK ICC profile.", nameof(options));
    }

    // -- device colours --

    /// <summary>Where content uses device colours while the output intent profiles another
    /// space, gives the device spaces the conversion's profiles through the default colour
    /// space entries (ISO 32000, 8.6.5.6).</summary>
    private static void FixDeviceColors(ValidationRun run, PdfAConversionOptions options, List<string> changes)
    {
        var used = run.Content.DeviceColors;
        // Without a readable colour space for the output intent, neither default colour space is
        // added.
        string? intentSpace = OutputIntentFacts.Read(run).ColorSpace;
        if (intentSpace is null) return;
        // ICC colour space signatures are four characters, so RGB is compared with a trailing
        // space. DefaultRGB is added only when the caller asks for it, the intent is not RGB, and
        // DeviceRGB is used.
        if (options.DeviceRgbAsSrgb && intentSpace != "RGB " && used.ContainsKey(DeviceColor.Rgb))
        {
            // The sRGB profile is added once as an ICCBased space with three components. marked
            // counts the resource dictionaries that received the /DefaultRGB entry.
            int marked = DefaultColorSpaces.Apply(run, DefaultColorSpaces.DefaultRgb,
                DefaultColorSpaces.AddIccBased(run.File, SrgbProfile.Bytes.Span, 3));
            if (marked > 0)
                changes.Add(string.Create(CultureInfo.InvariantCulture,
                    $"marked DeviceRGB as sRGB (/DefaultRGB) in {marked} resource dictionar{(marked == 1 ? "y" : "ies")}, so it matches the output intent"));
        }
        // DefaultCMYK needs a caller profile, an intent that is not CMYK, and DeviceCMYK somewhere
        // in the content.
        if (!options.DeviceCmykProfile.IsEmpty && intentSpace != "CMYK" && used.ContainsKey(DeviceColor.Cmyk))
        {
            int marked = DefaultColorSpaces.Apply(run, DefaultColorSpaces.DefaultCmyk,
                DefaultColorSpaces.AddIccBased(run.File, options.DeviceCmykProfile.Span, 4));
            if (marked > 0)
                changes.Add(string.Create(CultureInfo.InvariantCulture,
                    $"described DeviceCMYK with the given CMYK profile (/DefaultCMYK) in {marked} resource dictionar{(marked == 1 ? "y" : "ies")}, so it matches the output intent"));
        }
    }

    // -- transparency (PDF/A-1) --

    private static void RemoveTransparency(ValidationRun run, List<string> changes)
    {
        int composed = 0, skipped = 0;
        // The image list is snapshotted because composed images replace objects in the file while
        // the loop runs.
        foreach (var image in run.Content.Images.ToList())
        {
            if (!image.Dictionary.ContainsKey(Cos.SMask)) continue;
            // Images without an object number or stream, or that ComposeOntoWhite returns null
            // for, are counted as skipped and keep their /SMask.
            if (image.Id is not { } id || image.Stream is not { } stream || ComposeOntoWhite(run, stream) is not { } flat)
            {
                skipped++;
                continue;
            }
            // The flattened image takes over the original object number, so every reference to the
            // image now gets the composed version.
            run.File.Objects.Set(id.Number, flat);
            composed++;
        }
        if (composed > 0)
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"composed {composed} soft-masked image(s) onto white, which PDF/A-1 needs without transparency"));
        if (skipped > 0)
            changes.Add(string.Create(CultureInfo.InvariantCulture,
                $"left {skipped} soft-masked image(s) unchanged: only 8-bit indirect images in a gray, RGB or CMYK space, with readable samples (raw, Flate, LZW, run-length or JPEG) and a default or inverted /Decode, can be composed, so they still carry /SMask"));

        int opaqueStates = 0;
        foreach (var state in run.Content.GraphicsStates)
        {
            var gs = state.Dictionary;
            bool changed = false;
            // Any soft mask other than /None is replaced with /None, and the state is counted once
            // however many of its entries changed.
            if (gs.Get(Cos.SMask) is { } smask && !Cos.None.Equals(smask))
            {
                gs[Cos.SMask] = Cos.None;
                changed = true;
            }
            if (gs.Get(Cos.BM) is { } blend && !IsNormalBlend(blend))
            {
                gs[Cos.BM] = Cos.Normal;
                changed = true;
            }
            // Both /CA (stroking) and /ca (non-stroking) constant alpha values other than 1 are
            // set to 1.
            foreach (var alphaKey in new[] { Cos.CA, Cos.CaLower })
                if (Cos.Number(gs.Get(alphaKey)) is { } alpha && alpha != 1)
                {
                    gs[alphaKey] = PdfInteger.Of(1);
                    changed = true;
                }
            if (changed) opaqueStates++;
        }
        if (opaqueStates > 0)
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"made {opaqueStates} graphics state(s) opaque: no soft mask, constant alpha 1, the Normal blend mode"));

        int groups = 0;
        // Transparency groups are removed from page dictionaries and form XObject dictionaries;
        // groups of any other /S stay.
        foreach (var dictionary in run.Pages.Select(p => p.Dictionary)
                     .Concat(run.Content.Forms.Select(f => f.Dictionary)))
        {
            var group = dictionary.GetDictionary(Cos.Group);
            if (group is not null && Cos.Transparency.Equals(group.GetName(Cos.S)))
            {
                dictionary.Remove(Cos.Group);
                groups++;
            }
        }
        if (groups > 0)
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"removed {groups} transparency group(s)"));
    }

    /// <summary>
    /// An array blend mode counts as normal when its first entry is Normal or Compatible. Any
    /// unreadable value counts as normal, so it is left as it is.
    /// </summary>
    private static bool IsNormalBlend(PdfObject blend) => ValidationRun.SafeResolve(blend) switch
    {
        PdfName name => name.ToString() is "Normal" or "Compatible",
        PdfArray array => array.Count > 0 && Cos.Text(array.Get(0)) is "Normal" or "Compatible",
        _ => true,
    };

    /// <summary>Reads an image's raw 8-bit samples for soft-mask composition: 8-bit
    /// packed samples laid out row by row, or null when its filter chain can't be decoded.</summary>
    private static byte[]? ReadSamples(ValidationRun run, PdfStream stream, int width, int height, int components)
    {
        // The /Decode array can invert individual components (ISO 32000, table 88): a
        // component is inverted when its pair is 1 0, and [0 1] is the default. Anything
        // else leaves the stream undecodable here.
        var dictionary = stream.Dictionary;
        // Image masks and images with any bit depth other than 8 get a null here, so ReadSamples
        // refuses them before looking at the filters.
        bool[]? invert = dictionary.ContainsKey(Cos.ImageMask)
            || dictionary.GetInt(PdfName.BitsPerComponent) != 8 ? null
            : DecodeInversion(dictionary, components);
        if (invert is null) return null;
        var filters = PdfARules.Filters(dictionary).ToList();
        // A DCT filter is accepted only as the last filter in the chain; every filter before it
        // must be one that SampleFilters lists.
        bool jpeg = filters.Count > 0 && filters[^1] is "DCTDecode" or "DCT";
        if (!filters.Take(jpeg ? filters.Count - 1 : filters.Count).All(SampleFilters.Contains))
            return null;
        var data = run.Decode(stream);
        // When the run's decoder passed the DCT data through still encoded, the JPEG is decoded
        // here with the image's own size and component count.
        if (jpeg && stream.Decoder.PassesThrough(PdfName.Of(filters[^1])))
            data = DecodeJpeg(data, dictionary, width, height, components);
        // The product is computed in long to avoid overflow, and a stream shorter than width ×
        // height × components is rejected. Example: 100 × 50 RGB needs 15000 bytes.
        long needed = (long)width * height * components;
        if (data is null || needed > data.Length) return null;
        if (Array.IndexOf(invert, true) >= 0)
        {
            // The remaining filters' output belongs to the stream: invert a copy.
            data = data.AsSpan(0, (int)needed).ToArray();
            // Bytes are interleaved by component, so index % components picks the component.
            // Example: with Decode [1 0 0 1 0 1], a red sample of 200 becomes 55 while green and
            // blue are unchanged.
            for (int index = 0; index < data.Length; index++)
                if (invert[index % components]) data[index] = (byte)(255 - data[index]);
        }
        return data;
    }

    /// <summary>Whether an image's <c>/Decode</c> array inverts each component, or null when
    /// the array asks for something the converter cannot honour.</summary>
    private static bool[]? DecodeInversion(PdfDictionary image, int components)
    {
        var invert = new bool[components];
        // An absent /Decode means no inversion; a /Decode that is not an array, or has the wrong
        // length, makes the image unusable.
        if (image.Get(DecodeKey) is null) return invert;
        var decode = image.GetArray(DecodeKey);
        if (decode is null || decode.Count != 2 * components) return null;
        for (int component = 0; component < components; component++)
        {
            // Example: a gray image with /Decode [1 0] gives { true }, and one with [0 0.5]
            // returns null.
            double? low = Cos.Number(decode[2 * component]), high = Cos.Number(decode[2 * component + 1]);
            if (low is 0 && high is 1) continue;
            if (low is 1 && high is 0) { invert[component] = true; continue; }
            return null;
        }
        return invert;
    }

    /// <summary>(components, white value) for a colour space the converter handles, else null.</summary>
    private static (int Components, double White)? ComponentsAndWhite(PdfObject? space, bool unwrapped = false)
    {
        // White is 1 in gray and RGB spaces and 0 in CMYK, where no ink means white.
        switch (ValidationRun.SafeResolve(space))
        {
            case PdfName name:
                return name.ToString() switch
                {
                    "DeviceGray" or "G" or "CalGray" => (1, 1d),
                    "DeviceRGB" or "RGB" => (3, 1d),
                    "DeviceCMYK" or "CMYK" => (4, 0d),
                    _ => null,
                };
            case PdfArray { Count: >= 2 } array:
                switch (Cos.Text(array.Get(0)))
                {
                    // ICCBased uses its profile's /N. Only 1, 3 or 4 components are accepted, and
                    // only a four-component profile composes toward 0.
                    case "ICCBased" when ValidationRun.SafeResolve(array[1]) is PdfStream icc
                        && icc.Dictionary.GetInt(Cos.N) is var n and (1 or 3 or 4):
                        return (n, n == 4 ? 0d : 1d); // gray and RGB profiles compose with 1s
                    case "CalGray": return (1, 1d);
                    case "CalRGB": return (3, 1d);
                }
                return null;
            // A one-element array is unwrapped once; the unwrapped flag stops a nested one-element
            // array from recursing further.
            case PdfArray { Count: 1 } separations when !unwrapped:
                return ComponentsAndWhite(separations[0], true);
            default:
                return null;
        }
    }


    /// <summary>Lifts table row groups (THead, TBody, TFoot) into their tables for PDF/A-1,
    /// whose base PDF 1.4 has no row group types; the parent tree follows the moves.</summary>
    private static void FixStructureTypes(ValidationRun run, PdfAConformance target, List<string> changes)
    {
        // This runs only for part 1 targets that require tagging and have a structure tree root.
        if (target.Part != 1 || !target.RequiresTagging || run.Catalog.GetDictionary(Cos.StructTreeRoot) is not { } root) return;
        var tree = PdfUaRules.StructureTree.Read(run);
        var groups = tree.Elements.Where(static e => e.StandardType is "THead" or "TBody" or "TFoot").ToList();
        if (groups.Count == 0) return;

        // Each moved group to its new parent, by reference.
        var moved = new Dictionary<PdfDictionary, PdfObject>(ReferenceEqualityComparer.Instance);
        int lifted = 0, wrapped = 0;
        var liftedGroups = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance); // groups whose position in the tree changed
        int attributed = 0;
        foreach (var element in groups)
        {
            // Only groups whose parent resolves to a Table element are lifted; groups anywhere
            // else are left as they are.
            var parentObject = element.Dictionary[ParentKey];
            if (ValidationRun.SafeResolve(parentObject) is not PdfDictionary parent
                || tree.Find(parent)?.StandardType != "Table") continue;
            var kids = Kids(element.Dictionary[KidsKey]);
            var container = element.Dictionary[PageKey];
            // When the group's /Pg differs from the table's, the moved content references would
            // otherwise inherit the table's page, so they are given the group's page explicitly.
            bool retypedContent = container is not null && !Equals(parent[PageKey], container);
            var groupLang = element.Dictionary[Cos.Lang];
            // langMatters is true when the group has its own /Lang that differs, ignoring case,
            // from the language the table inherits.
            bool langMatters = groupLang is not null && !SameLanguage(groupLang, InheritedLanguage(run, parent));

            // The group's kids move to the table. Where the group's language differs from the
            // table's, its own marked content goes under a Span that keeps the group's /Lang.
            var replacement = new List<PdfObject>(kids.Count);
            var own = new List<PdfObject>();
            int ownSlot = -1;
            bool restructured = false;
            foreach (var kid in kids)
            {
                var reference = ValidationRun.SafeResolve(kid);
                if (langMatters && IsOwnContent(reference))
                {
                    // One placeholder is reserved at the position of the first own-content kid, so
                    // the Span later takes that spot among the other kids.
                    if (ownSlot < 0) { ownSlot = replacement.Count; replacement.Add(PdfNull.Instance); }
                    own.Add(kid);
                }
                else switch (reference)
                {
                    case PdfDictionary dictionary when IsContentReference(dictionary):
                    {
                        // Content references are given the group's page only when they name no
                        // page of their own.
                        if (retypedContent && dictionary[PageKey] is null) dictionary[PageKey] = container;
                        replacement.Add(kid);
                        restructured = true;
                        break;
                    }
                    case PdfDictionary dictionary: // a lifted substructure element: set the table as its parent
                        dictionary[ParentKey] = parentObject;
                        // Lifted child elements take the group's /Lang only when they have none,
                        // so their language stays the same after the group is gone.
                        if (groupLang is not null && dictionary[Cos.Lang] is null) dictionary[Cos.Lang] = groupLang;
                        replacement.Add(kid);
                        break;
                    // When the page differs, a bare MCID cannot carry a page, so it is wrapped in
                    // an MCR dictionary that names the group's page.
                    case PdfInteger mcid when retypedContent:
                        replacement.Add(new PdfDictionary { [PdfName.Type] = Cos.MCR, [PageKey] = container, [McidKey] = mcid });
                        restructured = true;
                        break;
                    // Any remaining kid is moved unchanged and marks the group as restructured, so
                    // the parent tree gets repointed.
                    default:
                        replacement.Add(kid);
                        restructured = true;
                        break;
                }
            }
            PdfReference? spanReference = null;
            if (ownSlot >= 0)
            {
                // The Span is parented to the table and carries the group's /Lang. /K is the
                // single kid itself when there is only one, and an array otherwise.
                var span = new PdfDictionary { [PdfName.Of("S")] = PdfName.Of("Span"), [ParentKey] = parentObject,
                    [Cos.Lang] = groupLang, [KidsKey] = own.Count == 1 ? own[0] : new PdfArray(own) };
                if (container is not null) span[PageKey] = container;
                spanReference = run.File.Objects.Add(span);
                replacement[ownSlot] = spanReference;
            }

            // Parent tree entries that pointed to the group now point to the Span when one was
            // made, or to the table when content moved. Groups with only child elements need no
            // repointing.
            if (Replace(parent, element.Dictionary, replacement))
            {
                if (spanReference is not null) { moved[element.Dictionary] = spanReference; wrapped++; }
                else if (restructured) moved[element.Dictionary] = parentObject;
                // The group's /A, /Alt and /ActualText are not copied anywhere, so each lifted
                // group with any of them adds to the count in the change message.
                if (element.Dictionary[Cos.A] is not null || element.Dictionary[PdfName.Of("Alt")] is not null
                                                      || element.Dictionary[PdfName.Of("ActualText")] is not null) attributed++;
                liftedGroups.Add(element.Dictionary);
                lifted++;
            }
            else if (spanReference is not null) run.File.Objects.Remove(spanReference.Id.Number); // the group was not found under its parent: withdraw the Span
        }

        if (moved.Count > 0)
            // Nums and Kids of the tree and every node under it follow the moves; the
            // visited set keeps shared subtrees from being walked twice.
            RepointParentTree(root[Cos.ParentTree], moved, new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance), 0);
        // Lifted groups leave the structure tree; their IDTree entries go too.
        if (liftedGroups.Count > 0 && root.GetDictionary(PdfName.Of("IDTree")) is { } names)
        {
            // IDTree entries that resolve to a lifted group are filtered out, and the tree is
            // rewritten only when at least one entry was removed.
            var entries = Garrarix.Pdf.Document.PdfNameTree.ReadEntries(names);
            var kept = entries.Where(e => ValidationRun.SafeResolve(e.Value) is not PdfDictionary dict
                                          || !liftedGroups.Contains(dict)).ToList();
            if (kept.Count != entries.Count) Garrarix.Pdf.Document.PdfNameTree.WriteEntries(names, kept);
        }
        if (lifted > 0) changes.Add(string.Create(CultureInfo.InvariantCulture,
            $"lifted the rows of {lifted} table row group(s) (THead, TBody, TFoot) into their tables; PDF 1.4, the base of PDF/A-1, has no row group types"));
        if (wrapped > 0) changes.Add(string.Create(CultureInfo.InvariantCulture,
            $"wrapped the own marked content of {wrapped} lifted table row group(s) in a Span with the group's /Lang; the table has another language"));
        if (attributed > 0) changes.Add(string.Create(CultureInfo.InvariantCulture,
            $"dropped the /Alt, /ActualText or attributes (/A) of {attributed} lifted table row group(s); they described the grouping, which PDF 1.4 cannot express"));
    }

    /// <summary>Whether a kid is, or is served by, marked content of the page itself.</summary>
    private static bool IsOwnContent(PdfObject? kid)
        => kid is PdfInteger || kid is PdfDictionary dictionary && IsContentReference(dictionary);

    /// <summary>The /Lang of an element, inherited (ISO 32000, 14.7.2) when it names none,
    /// the document's when the chain has none either.</summary>
    private static string? InheritedLanguage(ValidationRun run, PdfDictionary element)
    {
        PdfDictionary? current = element;
        // The /P chain is followed for at most 65 levels; the catalog /Lang is used when no
        // element in the chain names one.
        for (int depth = 0; current is not null && depth <= 64; depth++)
        {
            if (ValidationRun.SafeResolve(current[Cos.Lang]) is PdfString lang) return lang.ToText();
            current = ValidationRun.SafeResolve(current[ParentKey]) as PdfDictionary;
        }
        return (ValidationRun.SafeResolve(run.Catalog[Cos.Lang]) as PdfString)?.ToText();
    }

    /// <summary>
    /// A /Lang that does not resolve to a string never matches, so such a group always counts as
    /// having a different language.
    /// </summary>
    private static bool SameLanguage(PdfObject lang, string? inherited)
        => ValidationRun.SafeResolve(lang) is PdfString value && string.Equals(value.ToText(), inherited, StringComparison.OrdinalIgnoreCase);

    /// <summary>A marked-content reference is an MCR or an OBJR; a dictionary without
    /// /Type and /S that names an MCID or an object counts as one too.</summary>
    private static bool IsContentReference(PdfDictionary kid)
    {
        var type = kid.GetName(PdfName.Type);
        // With no /Type, a dictionary counts as a content reference only when it lacks /S and has
        // /MCID or /Obj; with a /Type, only MCR and OBJR count.
        return type is null ? kid[PdfName.Of("S")] is null && (kid[McidKey] is not null || kid[PdfName.Of("Obj")] is not null)
            : type.Equals(McrType) || type.Equals(ObjrType);
    }

    /// <summary>
    /// The array's items are copied, so later changes to the parent's /K do not change this list.
    /// </summary>
    private static List<PdfObject> Kids(PdfObject? value) => ValidationRun.SafeResolve(value) switch
    {
        PdfArray array => [.. array],
        null => [],
        _ => [value!],
    };

    /// <summary>
    /// The group is replaced in place by its replacement kids, keeping their order. Example: /K
    /// [Caption, TBody] with TBody kids [TR1, TR2] becomes [Caption, TR1, TR2].
    /// </summary>
    private static bool Replace(PdfDictionary parent, PdfDictionary group, List<PdfObject> replacement)
    {
        var kids = parent[KidsKey];
        if (ValidationRun.SafeResolve(kids) is PdfArray array)
        {
            for (int index = 0; index < array.Count; index++)
                if (ReferenceEquals(ValidationRun.SafeResolve(array[index]), group))
                {
                    array.RemoveAt(index);
                    for (int offset = 0; offset < replacement.Count; offset++)
                        array.Insert(index + offset, replacement[offset]);
                    return true;
                }
            return false;
        }
        if (ReferenceEquals(ValidationRun.SafeResolve(kids), group))
        {
            // When /K held only the group, it becomes the single replacement kid itself, or a new
            // array when there are zero or several.
            parent[KidsKey] = replacement.Count == 1 ? replacement[0] : new PdfArray(replacement);
            return true;
        }
        return false;
    }

    private static void RepointParentTree(PdfObject? node, Dictionary<PdfDictionary, PdfObject> moved, HashSet<PdfDictionary> visited, int depth)
    {
        if (depth > 64 || ValidationRun.SafeResolve(node) is not PdfDictionary dictionary || !visited.Add(dictionary)) return;
        // /Nums alternates keys and values, so only the odd indices are examined. Both single
        // elements and arrays of elements are repointed.
        if (dictionary.GetArray(Cos.Nums) is { } ranges)
            for (int index = 1; index < ranges.Count; index += 2)
            {
                var container = ValidationRun.SafeResolve(ranges[index]);
                if (container is PdfDictionary single && moved.TryGetValue(single, out var replacement))
                    ranges[index] = replacement;
                else if (container is PdfArray array)
                    for (int slot = 0; slot < array.Count; slot++)
                        if (ValidationRun.SafeResolve(array[slot]) is PdfDictionary item && moved.TryGetValue(item, out var newParent))
                            array[slot] = newParent;
            }
        // Child nodes are followed through /Kids. The visited set and the depth limit of 64 stop
        // cycles and shared subtrees.
        foreach (var child in dictionary.GetArray(Cos.Kids) ?? [])
            RepointParentTree(child, moved, visited, depth + 1);
    }

    /// <summary>
    /// Filters whose output the run can decode to raw samples, under their full and abbreviated
    /// names. DCT is not listed because ReadSamples handles it separately.
    /// </summary>
    private static readonly HashSet<string> SampleFilters = new(StringComparer.Ordinal)
    {
        "FlateDecode", "Fl", "LZWDecode", "LZW", "ASCIIHexDecode", "AHx",
        "ASCII85Decode", "A85", "RunLengthDecode", "RL",
    };

    // Image dictionary keys used by the decode step.
    private static readonly PdfName DecodeKey = PdfName.Of("Decode");
    private static readonly PdfName WidthKey = PdfName.Of("Width");
    private static readonly PdfName HeightKey = PdfName.Of("Height");
    private static readonly PdfName ColorTransformKey = PdfName.Of("ColorTransform");

    // Structure-tree dictionary keys and types used by the structure-type fix.
    private static readonly PdfName KidsKey = PdfName.Of("K");
    private static readonly PdfName PageKey = PdfName.Of("Pg");
    private static readonly PdfName McidKey = PdfName.Of("MCID");
    private static readonly PdfName ParentKey = PdfName.Of("P");
    private static readonly PdfName McrType = PdfName.Of("MCR");
    private static readonly PdfName ObjrType = PdfName.Of("OBJR");
}
