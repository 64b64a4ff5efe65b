namespace Garrarix.Pdf.Forms;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

/// <summary>
/// An interactive form (AcroForm field tree), bound to its document.
/// </summary>
public sealed partial class PdfForm
{
    private const int MaxCalculationReads = 10_000_000;

    private const string XfdfNamespace = "http://ns.adobe.com/xfdf/";
    private const long MaxXfdfCharacters = 268_435_456L;
    private const string XfaDataNamespace = "http://www.xfa.org/schema/xfa-data/";
    private const int MaxXfaComparisons = 10_000_000;
    private const int MaxXfaDataNodes = 2_000_000;
    private const string XfaTemplateNamespace = "http://www.xfa.org/schema/xfa-template/";

    private List<PdfFormField> _fields;
    private Dictionary<string, PdfFormField> _byName;
    private Dictionary<PdfDictionary, PdfPage> _pages;

    // A font explicitly chosen for generated appearances; without one the normal chain applies.
    private PdfEmbeddedFont _appearanceFont;

    // Fonts already registered in this document, keyed by font.
    private Dictionary<PdfEmbeddedFont, EmbeddedFieldFont> _appearanceFonts;

    private bool _importingXfa;

    /// <summary>
    /// The order the fields' calculations run in (the AcroForm /CO array), empty when there
    /// is none. Entries naming no field are dropped.
    /// </summary>
    public IReadOnlyList<PdfFormField> CalculationOrder
    {
        get
        {
            List<PdfFormField> ordered = [];
            PdfArray order = AcroForm?.GetArray(FormNames.CO);
            if (order is null)
            {
                return ordered;
            }

            // Keyed by the terminal dictionary itself: /CO lists the fields addressed by
            // reference, and comparing references as written would miss a field listed
            // twice or through another spelling of the same reference.
            Dictionary<PdfDictionary, PdfFormField> byDictionary = new(ReferenceEqualityComparer.Instance);
            // Widget dictionaries map to their field too, so a /CO entry pointing at a widget
            // still finds the field. TryAdd keeps the first mapping when a merged field is its own
            // widget.
            foreach (PdfFormField @field in Fields)
            {
                byDictionary.TryAdd(@field.Dictionary, @field);
                foreach (PdfFormWidget widget in @field.Widgets)
                {
                    byDictionary.TryAdd(widget.Dictionary, @field);
                }
            }

            // A field listed twice in /CO appears twice and is calculated twice.
            foreach (PdfObject entry in order)
            {
                // Entries that resolve to no dictionary, or to a dictionary of no known field, are
                // dropped.
                if (entry.Resolve() is PdfDictionary dictionary
                    && byDictionary.TryGetValue(dictionary, out PdfFormField item))
                {
                    ordered.Add(item);
                }
            }

            return ordered;
        }
    }

    /// <summary>
    /// Runs the fields' calculations in AcroForm /CO order and writes each computed value
    /// back as a normal field value, so appearances render the recomputed value.
    /// </summary>
    /// <returns>
    /// The recomputed full field names, and the script problems that kept some fields from
    /// running. Nothing calculated is not an error; a field whose script cannot run keeps
    /// its value.
    /// </returns>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    /// <remarks>
    /// <para>
    /// Only the fields that hold a calculation are recomputed; every other field keeps its
    /// value. Without a /CO array nothing is calculated.
    /// </para>
    /// <para>
    /// A calculation reads the fields it names: subfields named by a branch, a single
    /// terminal as itself; a value that does not read as a number counts as zero. A source
    /// that no longer exists, a result that is too large, or a calculation that divides by
    /// zero keeps the field's value and shows up in the returned issues. A value already
    /// equal to the result is left alone.
    /// </para>
    /// </remarks>
    public PdfFormCalculationResult Calculate()
    {
        RefuseDynamicXfa();
        // Sorted once and shared by the issue scan and every expansion. Store only changes values,
        // so the set of names stays valid for the whole pass.
        string[] names = SortedNames();
        // Issues are gathered before anything runs, so problems are returned even when /CO is
        // empty.
        List<PdfFieldScriptIssue> issues = FindScriptIssues(names);
        List<string> calculated = [];
        IReadOnlyList<PdfFormField> ordered = CalculationOrder;
        if (ordered.Count == 0)
        {
            return new PdfFormCalculationResult(calculated, issues);
        }

        // Only the fields that hold a calculation; every other field keeps its value.
        int reads = 0;
        foreach (PdfFormField field in ordered)
        {
            FieldCalculation calculation = FieldScripts.CalculationOf(field);
            // A calculation with a missing source is skipped here without a report, because
            // FindScriptIssues above has already listed it.
            if (calculation is null
                || MissingSource(names, calculation, ref reads) is not null)
            {
                continue;
            }

            FieldExpression expression = calculation.Expression;
            if (expression is not null)
            {
                // Expression calculations are counted only by MissingSource. Past the cap the pass
                // stops here, and fields already stored earlier in /CO keep their new values, so
                // the result can be partial.
                if (reads > MaxCalculationReads)
                {
                    issues.Add(new PdfFieldScriptIssue(
                        field.FullName,
                        PdfFieldScriptTrigger.Calculate,
                        "The calculation reads too many fields."));
                    return new PdfFormCalculationResult(calculated, issues);
                }

                Store(
                    field,
                    () => FieldScripts.ResultText(expression.Evaluate(
                        name => FieldFormat.MakeNumber(
                            Find(name)?.GetValues() is [{ } value, ..] ? value : null) ?? 0)),
                    calculated,
                    issues);
                continue;
            }

            // A branch reference adds one argument per subfield, in ordinal name order. For
            // example, "item" with item.a = 2 and item.b = 3 gives [2, 3]. Fields earlier in /CO
            // already hold their recomputed values when read here, so the /CO order decides what
            // later fields see.
            List<decimal> arguments = [];
            foreach (string reference in calculation.Fields)
            {
                foreach (string name in Expand(names, reference))
                {
                    if (++reads > MaxCalculationReads)
                    {
                        issues.Add(new PdfFieldScriptIssue(
                            field.FullName,
                            PdfFieldScriptTrigger.Calculate,
                            "The calculation reads too many fields."));
                        return new PdfFormCalculationResult(calculated, issues);
                    }

                    // A value that does not read as a number counts as zero.
                    arguments.Add(FieldFormat.MakeNumber(
                        Find(name)?.GetValues() is [{ } value, ..] ? value : null) ?? 0);
                }
            }

            Store(
                field,
                () => FieldScripts.Compute(calculation.Function, arguments),
                calculated,
                issues);
        }

        return new PdfFormCalculationResult(calculated, issues);
    }

    /// <summary>
    /// The script problems of the form's fields: malformed trigger scripts, and calculations
    /// that read fields which do not exist.
    /// </summary>
    public IReadOnlyList<PdfFieldScriptIssue> GetScriptIssues()
        => FindScriptIssues(SortedNames());

    // An equal value is left alone, so no appearance or save follows from an unchanged field.
    private static void Store(
        PdfFormField field,
        Func<string> compute,
        List<string> calculated,
        List<PdfFieldScriptIssue> issues)
    {
        try
        {
            string value = compute();
            // Values are compared ordinally as text, so "5" and "5.00" count as different. A field
            // holding several values is always rewritten.
            if (field.GetValues() is [var written] && written == value)
            {
                return;
            }

            // Runs only after compute returned, so any caught exception leaves the field's value
            // untouched. Exceptions of other types propagate out of Calculate.
            field.SetValues([value]);
            calculated.Add(field.FullName);
        }
        catch (OverflowException)
        {
            issues.Add(new PdfFieldScriptIssue(
                field.FullName,
                PdfFieldScriptTrigger.Calculate,
                "The result is too large."));
        }
        catch (DivideByZeroException)
        {
            issues.Add(new PdfFieldScriptIssue(
                field.FullName,
                PdfFieldScriptTrigger.Calculate,
                "The calculation divides by zero."));
        }
        catch (ArgumentException exception)
        {
            issues.Add(new PdfFieldScriptIssue(
                field.FullName,
                PdfFieldScriptTrigger.Calculate,
                exception.Message));
        }
    }

    // Sorted ordinally, so branch expansion is a binary search over the full set.
    private static IEnumerable<string> Expand(string[] sorted, string name)
    {
        // A name matching a terminal exactly is that field alone.
        if (Array.BinarySearch(sorted, name, StringComparer.Ordinal) >= 0)
        {
            yield return name;
            yield break;
        }

        // Otherwise the name is a branch: its subfields sort together, starting at the
        // dot-terminated prefix.
        string prefix = name + ".";
        int start = Array.BinarySearch(sorted, prefix, StringComparer.Ordinal);
        if (start < 0)
        {
            // The complement of a negative search result is the insertion point, and every name
            // starting with the prefix sorts contiguously from there.
            start = ~start;
        }

        // With no subfield, the sequence is empty and the reference contributes no argument.
        for (int i = start; i < sorted.Length && sorted[i].StartsWith(prefix, StringComparison.Ordinal); i++)
        {
            yield return sorted[i];
        }
    }

    // The first reference the field tree does not hold; a branch is held when any subfield
    // carries its name. Past the read cap, nothing counts as missing: such a calculation is
    // cut off at run time.
    private static string MissingSource(string[] sorted, FieldCalculation calculation, ref int reads)
    {
        foreach (string reference in calculation.Fields)
        {
            // Shares the caller's counter. Once the cap is passed, later calculations are never
            // reported as missing a source.
            if (++reads > MaxCalculationReads)
            {
                return null;
            }

            // Expression calculations accept only an exact terminal name, while function
            // calculations also accept a branch that has at least one subfield.
            bool held = calculation.Expression is null
                ? Expand(sorted, reference).Any()
                : Array.BinarySearch(sorted, reference, StringComparer.Ordinal) >= 0;
            if (!held)
            {
                return reference;
            }
        }

        return null;
    }

    private string[] SortedNames()
        => [.. Fields.Select(field => field.FullName).Order(StringComparer.Ordinal)];

    // Every script problem in the tree: malformed trigger scripts, and calculations whose
    // sources do not exist.
    private List<PdfFieldScriptIssue> FindScriptIssues(string[] names)
    {
        List<PdfFieldScriptIssue> issues = [];
        // This scan has its own read counter, separate from the one in Calculate.
        int reads = 0;
        foreach (PdfFormField field in Fields)
        {
            foreach ((PdfName key, PdfFieldScriptTrigger trigger) in ScriptTriggers)
            {
                if (FieldScripts.Problem(field, key, trigger) is { } problem)
                {
                    issues.Add(new PdfFieldScriptIssue(field.FullName, trigger, problem));
                }
            }

            if (FieldScripts.CalculationOf(field) is { } calculation
                && MissingSource(names, calculation, ref reads) is { } missing)
            {
                issues.Add(new PdfFieldScriptIssue(
                    field.FullName,
                    PdfFieldScriptTrigger.Calculate,
                    $"The script reads the field \"{missing}\", which does not exist."));
            }
        }

        return issues;
    }

    /// <summary>Adds a text field (AcroForm /FT /Tx) with one widget on the page and returns it.</summary>
    /// <exception cref="ArgumentException">Thrown for an empty name part, a duplicate full name or a bad rectangle.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    /// <remarks>
    /// The style's colours must be DeviceGray, DeviceRGB or DeviceCMYK. The appearance is
    /// generated immediately; AcroForm /NeedAppearances is not set.
    /// </remarks>
    public PdfTextField AddTextField(
        string fullName, PdfPage page, PdfRectangle rectangle, PdfFieldStyle style = null, PdfFieldFlags flags = PdfFieldFlags.None)
    {
        NewField(fullName, FormNames.Tx, flags, page, rectangle, style);
        return (PdfTextField)Created(fullName);
    }

    /// <summary>
    /// Adds a check box (AcroForm /FT /Btn without the radio and push-button flags) with one
    /// widget on the page and returns it.
    /// </summary>
    /// <remarks>
    /// The check box starts off: /V and /AS are Off, and its /AP /N holds the generated
    /// stream of the on state. <paramref name="onState"/> must be a non-empty export value.
    /// AcroForm /NeedAppearances is not set.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown for an empty name part, a duplicate full name, a bad rectangle or an empty on-state.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    public PdfCheckBoxField AddCheckBox(
        string fullName, PdfPage page, PdfRectangle rectangle, PdfFieldStyle style = null, string onState = "Yes")
    {
        ArgumentException.ThrowIfNullOrEmpty(onState);
        PdfDictionary terminal = NewField(fullName, FormNames.Btn, PdfFieldFlags.None, page, rectangle, style).Terminal;
        terminal[FormNames.V] = FormNames.Off;
        terminal[FormNames.AS] = FormNames.Off;
        // An empty /N dictionary gives ButtonStatesSeed somewhere to write the on-state stream.
        // Generation is deferred because it depends on /AS.
        terminal[FormNames.AP] = new PdfDictionary { [PdfName.N] = new PdfDictionary() };

        var field = (PdfCheckBoxField)Created(fullName, generate: false);
        ButtonStatesSeed(field, field.Widgets[0], onState);
        return field;
    }

    /// <summary>
    /// Adds a radio button group (AcroForm /FT /Btn with the NoToggleToOff and radio flags):
    /// one terminal field with /V Off, holding one widget per button given, each with /AS Off.
    /// </summary>
    /// <remarks>
    /// Each button's export value becomes the name of its on state, whose appearance is
    /// generated immediately. AcroForm /NeedAppearances is not set.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown when the buttons are empty or include an empty export value; also for an empty name part or a duplicate full name.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    public PdfRadioButtonField AddRadioButtons(
        string fullName, PdfPage page, IEnumerable<(string ExportValue, PdfRectangle Rectangle)> buttons, PdfFieldStyle style = null)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        List<(string ExportValue, PdfRectangle Rectangle)> items = [.. buttons];
        if (items.Count == 0 || items.Any(button => string.IsNullOrEmpty(button.ExportValue)))
        {
            throw new ArgumentException(
                "A radio button group needs at least one button, each with a non-empty export value.",
                nameof(buttons));
        }

        (PdfDictionary terminal, PdfReference reference) = NewField(
            fullName, FormNames.Btn, PdfFieldFlags.NoToggleToOff | PdfFieldFlags.Radio, page, null, style);

        terminal[FormNames.V] = FormNames.Off;
        PdfArray kids = new();
        terminal[PdfName.Kids] = kids;

        foreach ((string exportValue, PdfRectangle rectangle) in items)
        {
            // The style is defaulted here too, because NewField's own defaulting is not visible to
            // this loop.
            PdfDictionary widget = NewWidget(page, rectangle, style ?? PdfFieldStyle.Default);
            widget[PdfName.Parent] = reference;
            widget[FormNames.AS] = FormNames.Off;
            widget[FormNames.AP] = new PdfDictionary { [PdfName.N] = new PdfDictionary() };
            // Each widget is registered once and referenced from both the field's /Kids and the
            // page's annotations.
            PdfReference widgetReference = Document.File.Objects.Add(widget);
            kids.Add(widgetReference);
            AddAnnotation(page, widgetReference);
        }

        var field = (PdfRadioButtonField)Created(fullName, generate: false);
        // Pairs widgets and buttons by index.
        for (int i = 0; i < items.Count; i++)
        {
            ButtonStatesSeed(field, field.Widgets[i], items[i].ExportValue);
        }

        return field;
    }

    /// <summary>
    /// Adds a combo box (AcroForm /FT /Ch with the combo flag) with one widget on the page
    /// and returns it.
    /// </summary>
    /// <remarks>
    /// The options must be non-null. An option whose display text differs from its export
    /// value becomes a two-element /Opt entry of both; any other option becomes its export
    /// value alone. The appearance is generated immediately; AcroForm /NeedAppearances is
    /// not set.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown for an empty name part, a duplicate full name or a bad rectangle.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    public PdfChoiceField AddComboBox(
        string fullName, PdfPage page, PdfRectangle rectangle,
        IEnumerable<PdfChoiceOption> options, bool editable = false, PdfFieldStyle style = null)
        => AddChoice(fullName, page, rectangle, options,
            PdfFieldFlags.Combo | (editable ? PdfFieldFlags.Edit : PdfFieldFlags.None), style);

    /// <summary>
    /// Adds a list box (AcroForm /FT /Ch without the combo flag) showing the given options,
    /// multi-selectable when the flag is set, and returns it.
    /// </summary>
    /// <remarks>
    /// Otherwise exactly like <see cref="AddComboBox"/>'s documentation describes.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown for an empty name part, a duplicate full name or a bad rectangle.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    public PdfChoiceField AddListBox(
        string fullName, PdfPage page, PdfRectangle rectangle,
        IEnumerable<PdfChoiceOption> options, bool multiSelect = false, PdfFieldStyle style = null)
        => AddChoice(fullName, page, rectangle, options,
            multiSelect ? PdfFieldFlags.MultiSelect : PdfFieldFlags.None, style);

    /// <summary>
    /// Adds a push button (AcroForm /FT /Btn with the pushbutton flag) with one widget on
    /// the page and returns it.
    /// </summary>
    /// <remarks>
    /// A null style means the default style with a 0.9 gray background, so a button is
    /// visibly one; a non-null style is used as given, background included. The caption
    /// goes into the widget's /MK /CA and must be one that a font of the form can show;
    /// the appearance is generated immediately, and AcroForm /NeedAppearances is not set.
    /// A non-null action becomes the widget's /A.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown for an empty name part, a duplicate full name, a bad rectangle or a caption no font of the form can show.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    public PdfPushButtonField AddPushButton(
        string fullName, PdfPage page, PdfRectangle rectangle, string caption,
        PdfFieldStyle style = null, PdfButtonAction action = null)
    {
        ArgumentNullException.ThrowIfNull(caption);
        style ??= PdfFieldStyle.Default with { BackgroundColor = DeviceGray.Of(0.9) };
        // The action is converted before the field is created.
        PdfDictionary actions = action?.ToPdfObject(Document);

        // Checked before the field is created, so a rejected caption leaves no field behind.
        CheckCaption(caption, style);

        PdfDictionary terminal = NewField(
            fullName, FormNames.Btn, PdfFieldFlags.PushButton, page, rectangle, style).Terminal;
        // Push highlighting: /H /P.
        terminal[FormNames.H] = FormNames.P;
        terminal.GetDictionary(FormNames.MK)[FormNames.CA] = new PdfString(caption);
        terminal[DocumentNames.A] = actions;
        return (PdfPushButtonField)Created(fullName);
    }

    /// <summary>
    /// Adds an unsigned signature field (AcroForm /FT /Sig) with one widget on the page,
    /// sets the AcroForm's SignaturesExist flag and returns the field.
    /// </summary>
    /// <remarks>
    /// The rectangle may be empty, for an invisible signature. The widget has no border
    /// colour and no /DA, and no appearance is generated.
    /// </remarks>
    /// <exception cref="ArgumentException">Thrown for an empty name part or a duplicate full name.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the form holds dynamic XFA.</exception>
    public PdfSignatureField AddSignatureField(string fullName, PdfPage page, PdfRectangle rectangle)
    {
        // allowEmpty lets a zero-size rectangle through, for invisible signatures. The /DA that
        // NewField writes is removed again.
        NewField(
            fullName, FormNames.Sig, PdfFieldFlags.None, page, rectangle,
            PdfFieldStyle.Default with { BorderColor = null }, allowEmpty: true).Terminal.Remove(FormNames.DA);
        return (PdfSignatureField)Created(fullName, generate: false);
    }

    // The components of a device colour, the only kind a /DA string can carry.
    private static double[] Components(PdfColor color, string parameter)
    {
        // Component counts of 1, 3 and 4 correspond to DeviceGray, DeviceRGB and DeviceCMYK.
        if (color.ColorSpace is not DeviceColorSpace || color.ComponentCount is not (1 or 3 or 4))
        {
            throw new ArgumentException(
                "Form field colours must be DeviceGray, DeviceRGB or DeviceCMYK colours.", parameter);
        }

        double[] components = new double[color.ComponentCount];
        color.CopyTo(components);
        return components;
    }

    // The conventional /DR resource name of each standard font.
    private static string FontKey(PdfStandardFont font)
        => font.BaseFont switch
        {
            "Helvetica" => "Helv",
            "Helvetica-Bold" => "HeBo",
            "Helvetica-Oblique" => "HeOb",
            "Helvetica-BoldOblique" => "HeBO",
            "Times-Roman" => "TiRo",
            "Times-Bold" => "TiBo",
            "Times-Italic" => "TiIt",
            "Times-BoldItalic" => "TiBI",
            "Courier" => "Cour",
            "Courier-Bold" => "CoBo",
            "Courier-Oblique" => "CoOb",
            "Courier-BoldOblique" => "CoBO",
            "Symbol" => "Symb",
            _ => "ZaDb",
        };

    // The caption must be shown by the style's font, Helvetica or the appearance font.
    private void CheckCaption(string caption, PdfFieldStyle style)
    {
        PdfDictionary resources = EnsureDefaultResources();
        FieldFont font = FieldFont.Standard(Document, resources, style.Font, FontKey(style.Font));
        FieldFont helvetica = FieldFont.Standard(Document, resources, PdfStandardFont.Helvetica, "Helv");
        // Any one of the three fonts is enough. Since && binds tighter than ||, the last test
        // needs both an appearance font and full coverage of the caption by it.
        bool shown = font.FirstMissing(caption.AsSpan()) is null
            || helvetica.FirstMissing(caption.AsSpan()) is null
            || CurrentAppearanceFont is { } embedded && embedded.FirstMissing(caption.AsSpan()) is null;
        if (!shown)
        {
            throw new ArgumentException(
                "No font of the form can show the caption; set PdfForm.AppearanceFont.", nameof(caption));
        }
    }

    private PdfChoiceField AddChoice(
        string fullName, PdfPage page, PdfRectangle rectangle,
        IEnumerable<PdfChoiceOption> options, PdfFieldFlags flags, PdfFieldStyle style)
    {
        ArgumentNullException.ThrowIfNull(options);
        PdfArray entries = new();
        foreach (PdfChoiceOption option in options)
        {
            ArgumentNullException.ThrowIfNull(option);
            // An option becomes a pair only when its export value and display text differ
            // ordinally. The export value comes first in the pair.
            PdfObject entry = option.ExportValue == option.DisplayText
                ? new PdfString(option.ExportValue)
                : new PdfArray(new PdfObject[] { new PdfString(option.ExportValue), new PdfString(option.DisplayText) });
            entries.Add(entry);
        }

        // The options are all read before NewField, so a null option throws before the field is
        // created.
        NewField(fullName, FormNames.Ch, flags, page, rectangle, style).Terminal[FormNames.Opt] = entries;
        return (PdfChoiceField)Created(fullName);
    }

    // Refreshes the cached view and looks the new field up, then regenerates its appearance
    // unless the caller handles the widgets itself (check box, radio buttons, signature).
    private PdfFormField Created(string fullName, bool generate = true)
    {
        // The cached view is refreshed before the lookup, because it does not yet hold the new
        // field.
        Invalidate();
        PdfFormField field = this[fullName];
        if (generate)
        {
            field.UpdateAppearance();
        }

        return field;
    }

    // Generates the appearance of the widget's on state under its name, then turns the
    // widget back off.
    private static void ButtonStatesSeed(PdfFormField field, PdfFormWidget widget, string state)
    {
        // /AS is set to Off before any stream already under this state's name is dropped. /AS is
        // then switched to the state so the generator builds that state's stream, and finally
        // turned back to Off.
        widget.Dictionary[FormNames.AS] = FormNames.Off;
        widget.Dictionary.GetDictionary(FormNames.AP)?
            .GetDictionary(PdfName.N)?.Remove(FormCos.NameOf(state));
        widget.Dictionary[FormNames.AS] = FormCos.NameOf(state);
        AppearanceGenerator.Generate(field, widget);
        widget.Dictionary[FormNames.AS] = FormNames.Off;
    }

    // The name, page and rectangle are checked before anything in the document changes.
    private (PdfDictionary Terminal, PdfReference Reference) NewField(
        string fullName, PdfName type, PdfFieldFlags flags, PdfPage page,
        PdfRectangle? rectangle, PdfFieldStyle style, bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(fullName);
        ArgumentNullException.ThrowIfNull(page);
        RefuseDynamicXfa();
        if (!ReferenceEquals(page.Document, Document))
        {
            throw new ArgumentException("The page belongs to another document.", nameof(page));
        }

        style?.Layer?.CheckDocument(Document, nameof(style));
        // "is not > 0" also rejects NaN, so a rectangle with a NaN side fails here instead of
        // reaching the page.
        if (rectangle is { } checkedRectangle && !allowEmpty
            && (checkedRectangle.Width is not > 0 || checkedRectangle.Height is not > 0))
        {
            throw new ArgumentException(
                "The widget rectangle must have a positive width and height.", nameof(rectangle));
        }

        // The split rejects "", ".a", "a." and "a..b", because each yields an empty part.
        string[] parts = fullName.Split('.');
        if (parts.Any(part => part.Length == 0))
        {
            throw new ArgumentException(
                $"\"{fullName}\" is not a valid field name: no part may be empty.", nameof(fullName));
        }

        // Duplicates are checked by full name.
        if (Find(fullName) is not null)
        {
            throw new ArgumentException($"The form already has a field named \"{fullName}\".", nameof(fullName));
        }

        style ??= PdfFieldStyle.Default;
        PdfDictionary acroForm = EnsureAcroForm();
        PdfDictionary resources = EnsureDefaultResources();
        string defaultAppearance = new DefaultAppearance(
            FieldFont.Standard(Document, resources, style.Font, FontKey(style.Font)).Name,
            style.FontSize,
            Components(style.TextColor, nameof(style))).Format();

        // An AcroForm without /DA gets a Helvetica default.
        if (acroForm.Get(FormNames.DA) is null)
        {
            FieldFont helvetica = FieldFont.Standard(
                Document, resources, PdfStandardFont.Helvetica, "Helv");
            // A font size of 0 in /DA means auto-size, and the single component 0 is black in
            // DeviceGray.
            acroForm[FormNames.DA] = new PdfString(new DefaultAppearance(
                helvetica.Name, 0, [0.0]).Format());
        }

        PdfArray siblings = acroForm.GetArray(FormNames.Fields);
        PdfReference parent = null;
        // Every part except the last names an intermediate node. For "a.b.c", node "a" then "a.b"
        // is found or created, and the terminal gets /T "c".
        for (int part = 0; part < parts.Length - 1; part++)
        {
            (parent, siblings) = ParentNode(siblings, parent, parts[part], fullName);
        }

        // With a rectangle, the terminal doubles as its own widget. Without one, it is a plain
        // field dictionary.
        PdfDictionary terminal = rectangle is { } rectangleValue
            ? NewWidget(page, rectangleValue, style)
            : new PdfDictionary();
        terminal[FormNames.FT] = type;
        terminal[FormNames.T] = new PdfString(parts[^1]);
        terminal[FormNames.DA] = new PdfString(defaultAppearance);
        // /Ff is left out when there are no flags.
        if (flags != PdfFieldFlags.None)
        {
            terminal[FormNames.Ff] = PdfInteger.Of((int)flags);
        }

        // /Q is left out for left alignment.
        if (style.Alignment != PdfTextAlignment.Left)
        {
            terminal[FormNames.Q] = PdfInteger.Of((int)style.Alignment);
        }

        if (parent is not null)
        {
            terminal[PdfName.Parent] = parent;
        }

        PdfReference terminalReference = Document.File.Objects.Add(terminal);
        // The siblings array is the AcroForm /Fields array at the root, or the parent's /Kids.
        siblings.Add(terminalReference);
        if (rectangle is not null)
        {
            AddAnnotation(page, terminalReference);
        }

        if (type.Equals(FormNames.Sig))
        {
            // SignaturesExist.
            acroForm[FormNames.SigFlags] = PdfInteger.Of(
                acroForm.GetInt(FormNames.SigFlags, 0) | 1);
        }

        return (terminal, terminalReference);
    }

    // The existing parent a dotted name's next part continues under, else a fresh
    // non-terminal appended to the tree that returns its own /Kids for children.
    private (PdfReference Parent, PdfArray Kids) ParentNode(
        PdfArray siblings, PdfReference grandParent, string part, string fullName)
    {
        foreach (PdfObject sibling in siblings)
        {
            // Only indirect siblings are matched, and the first one whose /T equals the part wins.
            if (sibling is not PdfReference reference
                || reference.Resolve() is not PdfDictionary dictionary
                || FormCos.Text(dictionary.Get(FormNames.T)) != part)
            {
                continue;
            }

            PdfArray children = dictionary.GetArray(PdfName.Kids);
            // An empty /Kids array passes All, so a node with no children yet can take this one.
            if (children is not null && children.All(
                kid => kid.Resolve() is PdfDictionary { } childDictionary
                    && !FieldTree.IsWidgetKid(childDictionary)))
            {
                return (reference, children);
            }

            // A terminal, or a field whose kids are widgets, cannot take child fields.
            throw new ArgumentException(
                $"\"{part}\" in \"{fullName}\" is already a field with a value; it cannot have child fields.",
                nameof(fullName));
        }

        // The new node has no /FT, so it is a plain branch that can hold child fields.
        PdfDictionary node = new()
        {
            [FormNames.T] = new PdfString(part),
            [PdfName.Kids] = new PdfArray(),
        };
        if (grandParent is not null)
        {
            node[PdfName.Parent] = grandParent;
        }

        PdfReference nodeReference = Document.File.Objects.Add(node);
        siblings.Add(nodeReference);
        return (nodeReference, node.GetArray(PdfName.Kids));
    }
}
