using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Turns one editing decision into a complete, validated document and parts the editor can push on
/// its undo stack.
/// </summary>
public sealed partial class TemplateEditor
{
    /// <summary>
    /// The block element around an offset of the markup, <see langword="null"/> where it is not inside
    /// one (the markup does not parse while the author is mid keystroke).
    /// </summary>
    public SourcePosition? ElementAround(int offset)
    {
        AxtElement? root = Document.Root;

        // The span end is exclusive, so an offset just past the root's last character is outside
        // it.
        if (root is null || offset < root.Span.Start || offset >= root.Span.Start + root.Span.Length)
        {
            return null;
        }

        AxtElement element = root;

        while (true)
        {
            // The first child whose span holds the offset is followed, until no child does, so the
            // deepest element wins.
            AxtElement? child = element.Elements()
                .FirstOrDefault(child => offset >= child.Span.Start && offset < child.Span.Start + child.Span.Length);

            if (child is null)
            {
                break;
            }

            element = child;
        }

        return PositionOf(element);
    }

    /// <summary>
    /// Whether a picture reference points at a file beside the template. A document reference, a URL
    /// and an absolute path are not copied, because the copy could not resolve them.
    /// </summary>
    internal static bool IsRelativePicture(string src) =>
        src.Length > 0
        && !src.Contains('{', StringComparison.Ordinal)
        && !src.Contains(':', StringComparison.Ordinal)
        && !src.StartsWith('/')
        && !src.StartsWith('\\');

    /// <summary>
    /// <paramref name="element"/> itself and every element nested inside it, in the order they appear.
    /// </summary>
    private static IEnumerable<AxtElement> SelfAndDescendants(AxtElement element)
    {
        yield return element;

        foreach (AxtElement child in element.Elements())
        {
            foreach (AxtElement inner in SelfAndDescendants(child))
            {
                yield return inner;
            }
        }
    }

    /// <summary>
    /// Whether a class already carries exactly the settings of a copied style, based on the same style.
    /// </summary>
    private static bool Same(ClassDefinition existing, CopiedStyle style) =>
        existing.BasedOn == style.BasedOn
        && existing.Own.Count == style.Settings.Count
        && existing.Own.All(p => style.Settings.TryGetValue(p.Key, out string? value) && value == p.Value);

    /// <summary>
    /// The shortest numbered name (<c>name-2</c>, <c>name-3</c>, ...) of a class whose own settings are
    /// exactly these, if one exists, so a copy pasted twice reuses the class made for the first paste
    /// rather than allocating a second name.
    /// </summary>
    private static string? EqualRenamed(ClassModel model, string name, CopiedStyle style) =>
        model.Classes
            .Where(c => c.Key.Length > name.Length + 1
                && c.Key.StartsWith(name + "-", StringComparison.Ordinal)
                && int.TryParse(c.Key.AsSpan(name.Length + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _)
                && Same(c.Value, style))
            .Select(c => c.Key)
            .OrderBy(k => k.Length)
            .ThenBy(k => k, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Whether <paramref name="name"/> is free in <paramref name="styles"/>: not a style there and not
    /// a reserved class name.
    /// </summary>
    private static bool IsFreeName(DocumentStyles styles, string name) =>
        styles.Find(name) is null && !DocumentStyles.ReservedClassNames.Contains(name);

    /// <summary>
    /// The first numbered name, counting up from two, that is free for both the class model and the
    /// styles, and was not already given to one of this paste's own styles.
    /// </summary>
    private static string FreeName(
        DocumentStyles styles,
        ClassModel model,
        List<CopiedStyle> added,
        string name)
    {
        // Counting starts at 2, so the first copy of "name" becomes "name-2". The loop ends
        // because only finitely many names can be taken.
        for (int n = 2; ; n++)
        {
            string candidate = name + "-" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (!model.Classes.ContainsKey(candidate)
                && IsFreeName(styles, candidate)
                && added.All(a => a.Name != candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Rewrites the <c>class</c> attributes of a copied element tree to the names chosen for them.
    /// </summary>
    private static string RenameClasses(string markup, Dictionary<string, string> renamed)
    {
        AxtElement element = AxtElement.Parse(markup, Limits);
        bool changed = false;

        foreach (AxtElement target in SelfAndDescendants(element))
        {
            string? classes = target.GetAttribute("class");

            // A class value containing '{' is left as written rather than split into names.
            if (classes is null || classes.Contains('{', StringComparison.Ordinal))
            {
                continue;
            }

            // Runs of spaces are dropped. The rejoined value uses single spaces, but only when a
            // name was actually renamed.
            string[] tokens = classes.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Any(renamed.ContainsKey))
            {
                target.SetAttribute(
                    "class",
                    string.Join(' ', tokens.Select(t => renamed.TryGetValue(t, out string? name) ? name : t)));
                changed = true;
            }
        }

        // When nothing was renamed, the markup is returned exactly as it came, keeping its
        // formatting.
        return changed ? element.ToString() : markup;
    }

    /// <summary>
    /// <paramref name="markup"/> with every <c>src</c> that <paramref name="renamed"/> names pointed at its new name.
    /// </summary>
    internal static string RenameSources(string markup, IReadOnlyDictionary<string, string> renamed)
    {
        AxtElement element = AxtElement.Parse(markup, Limits);
        foreach (AxtElement target in SelfAndDescendants(element))
        {
            if (target.GetAttribute("src") is { } src && renamed.TryGetValue(src, out string? name))
            {
                target.SetAttribute("src", name);
            }
        }
        return element.ToString();
    }

    /// <summary>
    /// The clockwise rotation of the picture, or of the picture wrapped in the rotate element that
    /// spins it.
    /// </summary>
    public double? PictureRotation(SourcePosition position)
    {
        AxtElement? picture = ElementAt(position);

        if (picture is null)
        {
            return null;
        }

        AxtElement? rotate = RotateAround(picture);

        if (rotate is null)
        {
            return 0;
        }

        return ClockwiseOf(rotate);
    }

    /// <summary>
    /// Turns the picture by <paramref name="clockwise"/> degrees, or facing square again when that lands
    /// on a whole circle: an unturned picture is wrapped in a rotate element, one already in one has its
    /// angle added to and, at nothing, unwrapped, so repeated keypresses never leave an empty wrapper.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The picture has its own transform, cannot be wrapped where it stands, or sits in a rotation that
    /// is not a number of degrees.
    /// </exception>
    /// <returns>
    /// <see langword="null"/> where nothing is selected, or where the element under the caret cannot
    /// be turned: only an <c>image</c> or an <c>svg</c> takes a rotation.
    /// </returns>
    public EditResult? RotatePicture(SourcePosition position, double clockwise)
    {
        AxtElement? picture = ElementAt(position);

        if (picture is not { LocalName: "image" or "svg" })
        {
            return null;
        }

        string label = clockwise > 0 ? "Rotate picture right" : "Rotate picture left";

        // A transform on the picture would combine with the wrapper's turn, so both are refused
        // together.
        if (!string.IsNullOrWhiteSpace(picture.GetAttribute("transform")))
        {
            throw new InvalidOperationException(
                "the picture has a transform. Clear the transform in the properties panel first.");
        }

        AxtElement? rotate = RotateAround(picture);

        if (rotate is null && !CanWrap(position))
        {
            throw new InvalidOperationException(
                "a picture can only be turned where it stands among other blocks, such as in the flow, a box or a cell.");
        }

        // A wrapper whose degrees do not parse stops the turn rather than resetting it to 0.
        double current = rotate is null ? 0 : ClockwiseOf(rotate) ?? throw new InvalidOperationException(
            "the rotation around the picture is not a number of degrees.");

        // Folds any sum into 0 up to but not including 360, negative steps included. For example,
        // a current 90 plus a step of -180 gives -90, then 270, then 270 again, so turning left
        // from a quarter turn lands on three quarters.
        double degrees = ((current + clockwise) % 360 + 360) % 360;
        // The rotate element turns counterclockwise, so the clockwise angle is mirrored. 270
        // clockwise becomes 90 counterclockwise, and 0 stays 0 rather than becoming 360.
        double counterclockwise = (360 - degrees) % 360;

        // Keeps the written angle between -180 and 180 inclusive. A counterclockwise 270 is
        // written as -90, and 180 stays 180.
        double magnitude = counterclockwise > 180 ? counterclockwise - 360 : counterclockwise;
        // Invariant culture keeps a decimal point in the markup whatever the user's locale. Up to
        // two decimals are written and trailing zeros are dropped, so 90 is written as "90" and
        // 12.5 as "12.5".
        string value = magnitude.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        // Landing on a whole circle unwraps instead of writing degrees="0".
        EditResult? result = rotate is null
            ? Wrap(position, new WrapContainer("rotate", "Rotated content",
                "<rotate degrees=\"" + value + "\">"))
            : degrees == 0
                ? Unwrap(PositionOf(rotate))
                : SetAttributes(PositionOf(rotate), label, [new("degrees", value)]);

        // With no result or no step on the stack, there is nothing to relabel.
        if (result is null || undo.Count == 0)
        {
            return result;
        }

        // After a wrap, the selection lands on the new rotate element. It is moved to the picture
        // inside so the next keypress finds the same picture and adds to its angle rather than
        // wrapping the wrapper.
        SourcePosition? selection = result.Selection is { } at ? ElementAt(at) is { LocalName: "rotate" } r
                && r.Elements().FirstOrDefault() is { } turned
            ? PositionOf(turned)
            : result.Selection
            : result.Selection;

        // Wrap, Unwrap and SetAttributes each pushed their own step. That step is renamed to the
        // turn direction so the undo list reads the same whichever of the three ran.
        undo[^1] = undo[^1] with { Label = label, SelectionAfter = selection };

        return new EditResult(label, selection);
    }

    /// <summary>
    /// The block a picture positions: the rotate element wrapping it, or the picture itself.
    /// </summary>
    public SourcePosition PictureBlock(SourcePosition position)
    {
        AxtElement? picture = ElementAt(position);

        return picture is { } p && RotateAround(p) is { } rotate ? PositionOf(rotate) : position;
    }

    /// <summary>Inserts markup after the block that positions a picture, turned or not.</summary>
    public EditResult InsertAfterPicture(string label, IReadOnlyList<string> markup, SourcePosition picture)
    {
        EditResult? result = Insert(label, markup, PictureBlock(picture), DropPlacement.After);

        // Undo returns to the picture itself rather than to the block around it.
        if (undo.Count > 0)
        {
            undo[^1] = undo[^1] with { SelectionBefore = picture };
        }

        return result!;
    }

    /// <summary>
    /// The rotate element a picture is the only child of, or <see langword="null"/> where there is
    /// none, or where that element has a prefix or a width of its own.
    /// </summary>
    private static AxtElement? RotateAround(AxtElement picture)
    {
        // A rotate element with a prefix, more than one child or its own width is not treated as
        // this picture's wrapper. Turning such a picture wraps it in a new rotate inside that
        // element.
        if (picture.Parent is not AxtElement parent || parent.LocalName != "rotate"
            || !string.IsNullOrEmpty(parent.Prefix) || parent.Elements().Count() != 1 || parent.GetAttribute("width") is not null)
        {
            return null;
        }

        return parent;
    }

    /// <summary>The clockwise angle of a rotate element, or <see langword="null"/> when it is not a number of degrees.</summary>
    private static double? ClockwiseOf(AxtElement rotate)
    {
        if (!double.TryParse(rotate.GetAttribute("degrees"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double counterclockwise))
        {
            return null;
        }

        // The element turns counterclockwise, the steps read clockwise.
        return ((-counterclockwise % 360) + 360) % 360;
    }

    /// <summary>Whether the block around <paramref name="position"/> can be positioned: fixed, floated or in line.</summary>
    public bool CanSetPosition(SourcePosition position) => PositionModeOf(position) is not null;

    /// <summary>
    /// How the block around <paramref name="position"/> sits on its page, or <see langword="null"/>
    /// where it is not a block that can be positioned: a place is fixed, a float floats to its side,
    /// and an address window with a standard is fixed as well.
    /// </summary>
    public PositionMode? PositionModeOf(SourcePosition position)
    {
        AxtElement? element = ElementAt(position);
        (AxtElement content, AxtElement? wrapper)? found = element is null ? null : Positioned(element);

        if (found is not { } at)
        {
            return null;
        }

        // An address window carrying a standard counts as fixed even without a place around it.
        return at.wrapper?.LocalName switch
        {
            "place" => PositionMode.Fixed,
            "float" => at.wrapper.GetAttribute("side") == "left" ? PositionMode.FloatLeft : PositionMode.FloatRight,
            _ when at.content.LocalName == "address-window"
                && at.content.GetAttribute("standard") is { Length: > 0 } => PositionMode.Fixed,
            _ => PositionMode.InLine,
        };
    }

    /// <summary>
    /// How the body text meets the block around <paramref name="position"/>, or <see langword="null"/>
    /// where the block neither has a wrapper nor stands fixed.
    /// </summary>
    public TextWrapMode? TextWrapOf(SourcePosition position)
    {
        AxtElement? element = ElementAt(position);

        if (element is { } targetElement && Positioned(targetElement)?.Item2 is { } wrapped)
        {
            return wrapped.LocalName == "place"
                ? TextWrapMode.InFront
                : wrapped.GetAttribute("side") == "center" ? TextWrapMode.BothSides
                : wrapped.GetAttribute("shape") == "ellipse" ? TextWrapMode.Tight
                : TextWrapMode.Square;
        }

        // Without a wrapper, only such a standard address window reports in front, and every other
        // block reports null.
        return PositionModeOf(position) == PositionMode.Fixed ? TextWrapMode.InFront : null;
    }

    /// <summary>
    /// Sets a block's placement, bringing in or taking out whatever <paramref name="mode"/> calls
    /// for. A width the block's wrapper already has is kept; otherwise the width measured in
    /// <paramref name="geometry"/> is used.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> where nothing is selected, where the block cannot be positioned, or
    /// where it already sits as asked.
    /// </returns>
    public EditResult? SetPosition(SourcePosition position, PositionMode mode, PlacementGeometry geometry)
    {
        AxtElement? element = ElementAt(position);
        (AxtElement content, AxtElement? wrapper)? found = element is null ? null : Positioned(element);

        if (found is not { } at)
        {
            return null;
        }

        AxtElement content = at.content;
        AxtElement? wrapper = at.wrapper;

        bool addressWindow = content.LocalName == "address-window" && content.GetAttribute("standard") is { Length: > 0 };

        // The measured width is raised to at least 14.173228346456694 before conversion, so a
        // collapsed or zero measurement still writes a usable width. PlaceFreely and SetTextWrap
        // use the same floor.
        string mm = Lengths.ToMillimetres(System.Math.Max(geometry.Width, 14.173228346456694));

        switch (mode)
        {
            case PositionMode.InLine:
                if (wrapper is not null)
                {
                    return Apply(
                        $"Put {content.Name} in line with the text",
                        position,
                        () => Remove(wrapper, "float", "place"));
                }

                return addressWindow
                    ? Apply(
                        $"Put {content.Name} in line with the text",
                        position,
                        () => Unwrap(content, "place"))
                    : null;

            case PositionMode.FloatLeft:
            case PositionMode.FloatRight:
                string side = mode == PositionMode.FloatLeft ? "left" : "right";

                if (wrapper?.LocalName == "float")
                {
                    // An existing float only changes its side, and its width is left as it is.
                    return wrapper.GetAttribute("side") == side
                        ? null
                        : Apply($"Float {content.Name} {side}", position, () =>
                        {
                            SetOrRemove(wrapper, [new("side", side)]);
                            return wrapper;
                        });
                }

                // Switching from a place to a float keeps the place's width. Only a block with no
                // wrapper, or one with an empty width, takes the measured one.
                string width = wrapper?.GetAttribute("width") is { Length: > 0 } w ? w : mm;

                return Apply(
                    $"Float {content.Name} {side}",
                    position,
                    () => Rewrap(content, wrapper, "float", [new("side", side), new("width", width)]));

            case PositionMode.Fixed:
                // A block already placed keeps its coordinates. The measured position is not
                // applied here.
                if (wrapper?.LocalName == "place")
                {
                    return null;
                }

                // x and y come from the measured geometry, so the block stays where it was drawn
                // when it leaves the flow.
                IReadOnlyList<KeyValuePair<string, string>> place =
                [
                    new("x", Lengths.ToMillimetres(geometry.X)),
                    new("y", Lengths.ToMillimetres(geometry.Y)),
                    new("width", wrapper?.GetAttribute("width") is { Length: > 0 } existing ? existing : mm),
                ];

                return Apply(
                    $"Fix {content.Name} on the page",
                    position,
                    () => Rewrap(content, wrapper, "place", place));

            default:
                return null;
        }
    }

    /// <summary>
    /// Sets how the body text meets a block: in front fixes it on the page, anything else floats it.
    /// A block already floating only has its side and shape changed; otherwise it is wrapped in a float
    /// that keeps its wrapper's width or takes the width measured in <paramref name="geometry"/>.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> where nothing is selected, where the block cannot be positioned, or
    /// where it already wraps as asked.
    /// </returns>
    public EditResult? SetTextWrap(SourcePosition position, TextWrapMode mode, PlacementGeometry geometry)
    {
        AxtElement? element = ElementAt(position);
        (AxtElement content, AxtElement? wrapper)? found = element is null ? null : Positioned(element);

        if (found is not { } at)
        {
            return null;
        }

        // In front means fixed, so a block already in a place returns null from SetPosition.
        if (mode == TextWrapMode.InFront)
        {
            return SetPosition(position, PositionMode.Fixed, geometry);
        }

        AxtElement content = at.content;
        AxtElement? wrapper = at.wrapper;

        IReadOnlyList<KeyValuePair<string, string?>> values = mode switch
        {
            TextWrapMode.Tight => [new("shape", "ellipse")],
            TextWrapMode.BothSides => [new("side", "center"), new("shape", null)],
            _ => [new("shape", null)],
        };

        string label = "Wrap text around " + content.Name;

        if (wrapper?.LocalName == "float")
        {
            // This mode only clears the shape, so a centred float would otherwise stay wrapped on
            // both sides. The side goes back to right instead.
            if (mode == TextWrapMode.Square && wrapper.GetAttribute("side") == "center")
            {
                values = [new("side", "right"), new("shape", null)];
            }

            // A missing attribute and a null value both compare as empty, so a float that already
            // has no shape counts as already set.
            if (values.All(v => (wrapper.GetAttribute(v.Key) ?? string.Empty) == (v.Value ?? string.Empty)))
            {
                return null;
            }

            return Apply(label, position, () =>
            {
                SetOrRemove(wrapper, values);
                return wrapper;
            });
        }

        string width = wrapper?.GetAttribute("width") is { Length: > 0 } w
            ? w
            : Lengths.ToMillimetres(System.Math.Max(geometry.Width, 14.173228346456694));

        List<KeyValuePair<string, string>> attributes = new()
        {
            new("side", mode == TextWrapMode.BothSides ? "center" : "right"),
            new("width", width),
        };

        if (mode == TextWrapMode.Tight)
        {
            attributes.Add(new("shape", "ellipse"));
        }

        return Apply(label, position, () => Rewrap(content, wrapper, "float", attributes));
    }

    public EditResult? SnapToZone(SourcePosition position, LetterZoneBox zone)
    {
        if (zone is null)
        {
            throw new ArgumentNullException(nameof(zone));
        }

        AxtElement? element = ElementAt(position);

        if (element is null)
        {
            return null;
        }

        // The window is either the selected address window or the only child element of a selected
        // place.
        AxtElement? window = element.LocalName == "address-window"
            ? element
            : element.LocalName == "place" && element.Elements().ToList() is [{ LocalName: "address-window" } only]
                ? only
                : null;

        string label = $"Snap {(window ?? element).Name} to {zone.StandardName}";

        if (window is not null)
        {
            AxtElement? around = window.Parent as AxtElement;

            // For a window alone in a place, the place's zone and anchor are cleared and that
            // place is returned, and the window takes the zone's standard.
            if (around is { LocalName: "place" } && around.Elements().Count() == 1)
            {
                return Apply(label, position, () =>
                {
                    SetOrRemove(around, [new("zone", null), new("anchor", null)]);
                    SetOrRemove(window, [new("standard", zone.Standard)]);
                    return around;
                });
            }

            // When the standard is already set, no step is added to the undo stack.
            return window.GetAttribute("standard") == zone.Standard
                ? null
                : Apply(label, position, () =>
                {
                    SetOrRemove(window, [new("standard", zone.Standard)]);
                    return window;
                });
        }

        // Only a place takes a zone, so any other element returns null.
        return element.LocalName != "place" || element.GetAttribute("zone") == zone.Key
            ? null
            : Apply(label, position, () =>
            {
                SetOrRemove(element, [new("zone", zone.Key)]);
                return element;
            });
    }

    /// <summary>
    /// Takes a block out of the zone a snap put it in, or an address window standing in the flow
    /// into a place, so it stands at the position and width given by <paramref name="geometry"/>.
    /// </summary>
    public EditResult? PlaceFreely(SourcePosition position, PlacementGeometry geometry)
    {
        var element = ElementAt(position);

        if (element is null)
        {
            return null;
        }

        string x = Lengths.ToMillimetres(geometry.X);
        string y = Lengths.ToMillimetres(geometry.Y);
        string width = Lengths.ToMillimetres(System.Math.Max(geometry.Width, 14.173228346456694));

        // No wrapper means the window stands in the flow, so it gets a new place at the measured
        // spot.
        if (element.LocalName == "address-window" && Positioned(element) is { Item2: null })
        {
            return Apply(
                $"Place {element.Name} freely",
                position,
                () => Rewrap(element, null, "place", [new("x", x), new("y", y), new("width", width)]));
        }

        if (element.LocalName == "place" && element.GetAttribute("zone") is { Length: > 0 })
        {
            return Apply(
                $"Place {element.Name} freely",
                position,
                () =>
                {
                    // The zone and anchor are removed in the same step that writes explicit
                    // coordinates, so one undo restores the snap.
                    SetOrRemove(element, [new("zone", null), new("anchor", null), new("x", x), new("y", y), new("width", width)]);
                    return element;
                });
        }

        return null;
    }
}
