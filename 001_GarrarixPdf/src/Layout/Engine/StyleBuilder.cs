namespace Garrarix.Pdf.Layout.Engine;

using Garrarix.Pdf.Graphics;

/// <summary>The builder behind a live <see cref="IStyle"/>; it keeps only the sets that were made.</summary>
internal sealed partial class StyleBuilder : IStyle
{
    /// <summary>The sets that were made so far.</summary>
    public StyleProps Props { get; private set; } = StyleProps.None;

    /// <summary>Builds one block's own sets.</summary>
    public static StyleProps Build(Action<IStyle> style)
    {
        ArgumentNullException.ThrowIfNull(style);
        StyleBuilder builder = new();
        // A fresh builder starts from StyleProps.None for each block, so sets made for one block
        // never carry into another. If the callback throws, the exception propagates and no props
        // are returned.
        style(builder);
        return builder.Props;
    }

    /// <inheritdoc />
    public IStyle Font(string family)
    {
        (FontFamily Built, string Chain) = FontFamilies.ParseList(family);
        // The family and its chain are set together, so a later call replaces both.
        return Set(Props with { Family = Built, Chain = Chain });
    }

    /// <inheritdoc />
    public IStyle Orphans(int lines)
    {
        // Zero and negative counts are rejected.
        if (lines < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(lines), lines, "Give 1 line or more.");
        }

        return Set(Props with { Orphans = lines });
    }

    /// <inheritdoc />
    public IStyle KeepWithNext(bool keep = true) => Set(Props with { KeepWithNext = keep });

    /// <inheritdoc />
    public IStyle Widows(int lines)
    {
        if (lines < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(lines), lines, "Give 1 line or more.");
        }

        return Set(Props with { Widows = lines });
    }

    /// <inheritdoc />
    public IStyle Features(params string[] tags)
    {
        ArgumentNullException.ThrowIfNull(tags);

        // The tags are kept sorted, so the same set of tags always reads as the same string.
        SortedSet<string> chosen = new(StringComparer.Ordinal);
        foreach (string? tag in tags)
        {
            string trimmed = tag?.Trim() ?? throw new ArgumentException("A feature tag is null.", nameof(tags));
            // A tag is checked after trimming and must be one to four ASCII letters or digits. A
            // tag that is only whitespace trims to nothing and fails here.
            if (trimmed.Length is < 1 or > 4 || !trimmed.All(char.IsAsciiLetterOrDigit))
            {
                throw new ArgumentException($"'{tag}' is not an OpenType feature tag; give one to four letters or digits, such as tnum or smcp.", nameof(tags));
            }

            // Duplicates collapse and order is ordinal, so capitals sort first. For example, "
            // tnum", "smcp" and "tnum" are stored as "smcp tnum".
            chosen.Add(trimmed);
        }

        // Each call replaces the earlier tags rather than adding to them, and a call with no tags
        // leaves none.
        return Set(Props with { Features = string.Join(' ', chosen) });
    }

    /// <inheritdoc />
    public IStyle LetterSpacing(double points) => Set(Props with { LetterSpacing = ContentBuilder.Finite(points, nameof(points)) });

    /// <inheritdoc />
    public IStyle Rise(double points) => Set(Props with { Rise = ContentBuilder.Finite(points, nameof(points)), Superscript = null });

    /// <inheritdoc />
    public IStyle Superscript(bool superscript = true) => Set(Props with { Superscript = superscript, Rise = null });

    /// <inheritdoc />
    public IStyle Size(double points) => Set(Props with { Size = ContentBuilder.Positive(points, nameof(points)), RelativeSize = null });

    /// <summary>Sets the font size as a length; a length in points sets the point size, and any other unit is kept as a relative size.</summary>
    public IStyle Size(Length length)
    {
        // Only the relative size is checked here. A length in points goes through Size(double),
        // which checks it and clears the relative size, so the point size and the relative size
        // are never both set.
        if (length.Unit is not LengthUnit.Points)
        {
            return Set(Props with { RelativeSize = PositiveLength(length, nameof(length)), Size = null });
        }

        return Size(length.Value);
    }

    /// <inheritdoc />
    public IStyle Bold(bool bold = true) => Set(Props with { Bold = bold });

    /// <inheritdoc />
    public IStyle Italic(bool italic = true) => Set(Props with { Italic = italic });

    /// <inheritdoc />
    public IStyle Color(PdfColor color) => Set(Props with { Color = color });

    /// <inheritdoc />
    public IStyle LineHeight(double multiple) => Set(Props with { LineHeight = ContentBuilder.Positive(multiple, nameof(multiple)), FixedLineHeight = null });

    /// <summary>Sets the gap between two lines as a fixed length in points, or as a multiple: a percentage is divided by 100 and any other unit's value is taken as the multiple.</summary>
    public IStyle LineHeight(Length length)
    {
        // The length is checked before the unit is looked at, so zero, negative or non-finite
        // values fail before any division.
        PositiveLength(length, nameof(length));
        // Points set the fixed height and clear the multiple, while every other unit goes through
        // LineHeight(double), which clears the fixed height. So at most one of the two is set at a
        // time. For example, 150 percent becomes a multiple of 1.5.
        return length.Unit switch
        {
            LengthUnit.Points => Set(Props with { FixedLineHeight = length.Value, LineHeight = null }),
            LengthUnit.Percent => LineHeight(length.Value / 100d),
            _ => LineHeight(length.Value),
        };
    }

    /// <inheritdoc />
    public IStyle Align(Align align) => Set(Props with { Align = ContentBuilder.CheckAlign(align) });

    /// <inheritdoc />
    public IStyle Underline(bool underline = true) => Set(Props with { Underline = underline });

    /// <inheritdoc />
    public IStyle Strike(bool strike = true) => Set(Props with { Strike = strike });

    /// <inheritdoc />
    public IStyle Highlight(PdfColor color) => Set(Props with { Highlight = color });

    /// <inheritdoc />
    public IStyle Hyphenate(bool hyphenate = true) => Set(Props with { Hyphenate = hyphenate });

    /// <inheritdoc />
    public IStyle Lang(string language)
    {
        // Null, empty and whitespace-only values are rejected. Any other value is kept exactly as
        // given, untrimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        return Set(Props with { Lang = language });
    }

    /// <inheritdoc />
    public IStyle Direction(Garrarix.Pdf.Layout.Direction direction)
    {
        // IsDefined rejects values cast from numbers that name no member of the enum.
        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Unknown direction.");
        }

        return Set(Props with { Direction = direction });
    }

    /// <inheritdoc />
    public IStyle WritingMode(Garrarix.Pdf.Layout.WritingMode mode)
    {
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown writing mode.");
        }

        return Set(Props with { WritingMode = mode });
    }

    /// <inheritdoc />
    public IStyle TextOrientation(Layout.TextOrientation orientation)
    {
        if (!Enum.IsDefined(orientation))
        {
            throw new ArgumentOutOfRangeException(nameof(orientation), orientation, "Unknown text orientation.");
        }

        return Set(Props with { TextOrientation = orientation });
    }

    /// <inheritdoc />
    public IStyle CombineUpright(bool combine = true) => Set(Props with { CombineUpright = combine, CombineDigits = 0 });

    /// <inheritdoc />
    public IStyle CombineDigits(int digits = 2)
    {
        // The digit count and the upright combination are kept exclusive: setting one turns the
        // other off.
        if (digits is < 2 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(digits), digits, "Give 2, 3 or 4 digits.");
        }

        return Set(Props with { CombineDigits = digits, CombineUpright = false });
    }

    /// <inheritdoc />
    public IStyle SpaceBefore(double points) => Set(Props with { SpaceBefore = ContentBuilder.NonNegative(points, nameof(points)), RelativeSpaceBefore = null });

    /// <inheritdoc />
    public IStyle TextIndent(double points, bool first = false)
        => Set(Props with { TextIndent = ContentBuilder.Finite(points, nameof(points)), RelativeTextIndent = null, IndentFirst = first });

    /// <summary>Sets the text indent as a length; a length in points sets the indent in points, and any other unit is kept as a relative indent.</summary>
    public IStyle TextIndent(Length length, bool first = false)
    {
        if (length.Unit is not LengthUnit.Points)
        {
            // Only the points overload checks with ContentBuilder.Finite, so an indent given in
            // points may be negative. IndentFirst is replaced on every call, whichever overload is
            // used.
            return Set(Props with { RelativeTextIndent = length.Check(nameof(length), false), TextIndent = null, IndentFirst = first });
        }

        return TextIndent(length.Value, first);
    }

    /// <summary>Checks that a length is finite, greater than zero and in a known unit.</summary>
    private static Length PositiveLength(Length length, string name)
    {
        // NaN fails IsFinite, zero fails the second test, and an unknown unit cast from a number
        // fails the enum check.
        if (!double.IsFinite(length.Value) || length.Value <= 0d || !Enum.IsDefined(length.Unit))
        {
            throw new ArgumentOutOfRangeException(name, length.Value, "The length must be a finite number greater than zero.");
        }

        return length;
    }

    /// <inheritdoc />
    public IStyle SpaceAfter(double points) => Set(Props with { SpaceAfter = ContentBuilder.NonNegative(points, nameof(points)), RelativeSpaceAfter = null });

    /// <summary>Sets the space above a paragraph as a length; a length in points sets the space in points, and any other unit is kept as a relative space.</summary>
    public IStyle SpaceBefore(Length length)
    {
        if (length.Unit is not LengthUnit.Points)
        {
            // The relative space and the space in points are kept exclusive. A length in points
            // goes through SpaceBefore(double), which clears the relative space.
            return Set(Props with { RelativeSpaceBefore = length.Check(nameof(length), true), SpaceBefore = null });
        }

        return SpaceBefore(length.Value);
    }

    /// <summary>Sets the space below a paragraph as a length; a length in points sets the space in points, and any other unit is kept as a relative space.</summary>
    public IStyle SpaceAfter(Length length)
    {
        if (length.Unit is not LengthUnit.Points)
        {
            return Set(Props with { RelativeSpaceAfter = length.Check(nameof(length), true), SpaceAfter = null });
        }

        return SpaceAfter(length.Value);
    }

    /// <inheritdoc />
    public IStyle Padding(double points)
        => Set(Props with { Padding = ContentBuilder.NonNegative(points, nameof(points)), RelativePadding = null, PaddingTop = null, PaddingRight = null, PaddingBottom = null, PaddingLeft = null });

    /// <summary>Sets the padding on all four sides as a length, clearing any padding set on a single side.</summary>
    public IStyle Padding(Length length)
    {
        if (length.Unit is not LengthUnit.Points)
        {
            // Setting the padding for all four sides clears every single-side padding, so set it
            // before any one side.
            return Set(Props with { RelativePadding = length.Check(nameof(length), true), Padding = null, PaddingTop = null, PaddingRight = null, PaddingBottom = null, PaddingLeft = null });
        }

        return Padding(length.Value);
    }

    /// <summary>Sets the padding on its own side; each takes precedence over the padding on all four sides.</summary>
    public IStyle PaddingTop(Length length) => Set(Props with { PaddingTop = length.Check(nameof(length), true) });

    /// <summary>Sets the padding on its own side; each takes precedence over the padding on all four sides.</summary>
    public IStyle PaddingRight(Length length) => Set(Props with { PaddingRight = length.Check(nameof(length), true) });

    /// <summary>Sets the padding on its own side; each takes precedence over the padding on all four sides.</summary>
    public IStyle PaddingBottom(Length length) => Set(Props with { PaddingBottom = length.Check(nameof(length), true) });

    /// <summary>Sets the padding on its own side; each takes precedence over the padding on all four sides.</summary>
    public IStyle PaddingLeft(Length length) => Set(Props with { PaddingLeft = length.Check(nameof(length), true) });

    /// <summary>Sets the left margin, outside the border, which may be negative.</summary>
    public IStyle MarginLeft(Length length) => Set(Props with { MarginLeft = length.Check(nameof(length), false) });

    /// <summary>Sets the right margin, outside the border, which may be negative.</summary>
    public IStyle MarginRight(Length length) => Set(Props with { MarginRight = length.Check(nameof(length), false) });

    /// <summary>Sets the box's height to at least the length.</summary>
    public IStyle MinHeight(Length length) => Set(Props with { MinHeight = MinHeights.Check(length, nameof(length)) });

    /// <summary>The corner radii already set on a style, or none.</summary>
    internal static PdfCornerRadii CurrentRadii(IStyle style) => (style as StyleBuilder) is { } built ? built.Props.Corners ?? new PdfCornerRadii(built.Props.Radius ?? 0d) : PdfCornerRadii.None;

    /// <summary>The horizontal and vertical radius of one corner, counted clockwise from the top-left.</summary>
    internal static (double Horizontal, double Vertical) Corner(PdfCornerRadii radii, int corner) => corner switch
    {
        0 => (radii.TopLeft, radii.TopLeftVertical),
        1 => (radii.TopRight, radii.TopRightVertical),
        2 => (radii.BottomRight, radii.BottomRightVertical),
        _ => (radii.BottomLeft, radii.BottomLeftVertical),
    };

    /// <summary>The radii with one corner's horizontal and vertical value changed, simplified back to circular corners where every horizontal value equals its vertical one.</summary>
    internal static PdfCornerRadii WithCorner(PdfCornerRadii radii, int corner, double horizontal, double vertical)
    {
        // Both arrays run clockwise from the top-left, the same order Corner uses, so a corner
        // index means the same corner in both methods. The index is used directly as an array
        // index, so only 0 to 3 are usable here.
        double[] values = [radii.TopLeft, radii.TopRight, radii.BottomRight, radii.BottomLeft];
        double[] verticals = [radii.TopLeftVertical, radii.TopRightVertical, radii.BottomRightVertical, radii.BottomLeftVertical];
        (values[corner], verticals[corner]) = (horizontal, vertical);
        // Only a full match of all four pairs gives circular corners. For example, with every
        // corner at 4, setting corner 2 to (6, 3) gives horizontals 4,4,6,4 and verticals 4,4,3,4,
        // so the result is elliptical. Setting it back to (4, 4) returns circular radii.
        return values.AsSpan().SequenceEqual(verticals)
            ? new PdfCornerRadii(values[0], values[1], values[2], values[3])
            : PdfCornerRadii.Elliptical(values[0], values[1], values[2], values[3], verticals[0], verticals[1], verticals[2], verticals[3]);
    }

    /// <summary>Sets the radius of each corner in points; zero draws no curve.</summary>
    public IStyle Radius(PdfCornerRadii radii)
    {
        // Every value is checked before any is written, so a failed element leaves the style that was set instead of a half of it.
        (double Value, string Name)[] values =
        [
            (radii.TopLeft, nameof(radii.TopLeft)),
            (radii.TopRight, nameof(radii.TopRight)),
            (radii.BottomRight, nameof(radii.BottomRight)),
            (radii.BottomLeft, nameof(radii.BottomLeft)),
            (radii.TopLeftVertical, nameof(radii.TopLeftVertical)),
            (radii.TopRightVertical, nameof(radii.TopRightVertical)),
            (radii.BottomRightVertical, nameof(radii.BottomRightVertical)),
            (radii.BottomLeftVertical, nameof(radii.BottomLeftVertical)),
        ];
        foreach ((double value, string name) in values)
        {
            // The parameter name is reported with the prefix, for example "radii.TopLeft", so the
            // failing corner can be told apart.
            ContentBuilder.NonNegative(value, "radii." + name);
        }

        // Corner radii and the single radius exclusive, each clearing the other.
        return Set(Props with { Corners = radii, Radius = null });
    }

    /// <summary>Sets the radius of each corner in points, starting at the top-left and turning clockwise; zero draws no curve.</summary>
    public IStyle Radius(double topLeft, double topRight, double bottomRight, double bottomLeft)
        => Set(Props with
        {
            Corners = new PdfCornerRadii(
                ContentBuilder.NonNegative(topLeft, nameof(topLeft)),
                ContentBuilder.NonNegative(topRight, nameof(topRight)),
                ContentBuilder.NonNegative(bottomRight, nameof(bottomRight)),
                ContentBuilder.NonNegative(bottomLeft, nameof(bottomLeft))),
            Radius = null,
        });

    /// <summary>Sets the way the block's border is marked on all four sides, clearing any style set on a single side.</summary>
    public IStyle BorderStyle(BorderStyle style)
    {
        if (!Enum.IsDefined(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style), style, "The border is solid, dashed, dotted, double, groove, ridge, inset or outset.");
        }

        return Set(Props with { BorderStyle = style, SideStyles = null });
    }

    /// <summary>Sets the way one side's border is marked; a side overrides the border on all four.</summary>
    public IStyle BorderStyle(BoxSide side, BorderStyle style)
    {
        if (!Enum.IsDefined(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style), style, "The border is solid, dashed, dotted, double, groove, ridge, inset or outset.");
        }

        // Per-side styles build on the previous per-side calls. Because setting the style for all
        // four sides clears them, that call has to come before any single side.
        SideStyles sides = Props.SideStyles ?? default;
        sides = side switch
        {
            BoxSide.Top => sides with { Top = style },
            BoxSide.Right => sides with { Right = style },
            BoxSide.Bottom => sides with { Bottom = style },
            BoxSide.Left => sides with { Left = style },
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, "The side is top, right, bottom or left."),
        };
        return Set(Props with { SideStyles = sides });
    }

    /// <inheritdoc />
    public IStyle Fill(PdfColor color) => Set(Props with { Fill = color });

    /// <inheritdoc />
    public IStyle Background(PdfBrush brush) => Set(Props with { Background = brush ?? throw new ArgumentNullException(nameof(brush)) });

    /// <inheritdoc />
    public IStyle BackgroundImage(PdfImageXObject image, Garrarix.Pdf.Layout.Fit fit = Garrarix.Pdf.Layout.Fit.Stretch, Garrarix.Pdf.Layout.Anchor align = Garrarix.Pdf.Layout.Anchor.TopLeft,
        Length? width = null, Length? height = null, double dpi = 72d)
    {
        // This replaces the whole background picture, unlike BackgroundPicturePart, which merges
        // into the picture set so far.
        ArgumentNullException.ThrowIfNull(image);
        if (!Enum.IsDefined(fit))
        {
            throw new ArgumentOutOfRangeException(nameof(fit), fit, "The fit is cover, contain, stretch, tile or none.");
        }

        if (!Enum.IsDefined(align))
        {
            throw new ArgumentOutOfRangeException(nameof(align), align, "The anchor is one of the nine positions.");
        }

        // The comparison is written negated so that NaN, which fails every comparison, is rejected
        // as well. IsFinite then rejects positive infinity.
        if (!(dpi > 0d) || !double.IsFinite(dpi))
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), dpi, "The resolution must be positive.");
        }

        // A tiled picture is kept as no fit with repetition turned on.
        return Set(Props with
        {
            Picture = new BackgroundPictureProps
            {
                Image = image,
                ImageSet = true,
                Fit = fit == Garrarix.Pdf.Layout.Fit.Tile ? Garrarix.Pdf.Layout.Fit.None : fit,
                Repeat = fit == Garrarix.Pdf.Layout.Fit.Tile,
                Align = align,
                Width = width?.Check("width", true),
                Height = height?.Check("height", true),
                SizeSet = true,
                Dpi = dpi,
            },
        });
    }

    /// <summary>Merges one part of the background picture into the picture set so far.</summary>
    internal IStyle BackgroundPicturePart(BackgroundPictureProps part)
        => Set(Props with { Picture = BackgroundPictureProps.Merge(Props.Picture, part) });

    /// <inheritdoc />
    public IStyle BoxWidth(Length? width = null, Length? min = null, Length? max = null)
        => Set(Props with
        {
            Width = width?.Check("width", true) ?? Props.Width,
            MinWidth = min?.Check("min", true) ?? Props.MinWidth,
            MaxWidth = max?.Check("max", true) ?? Props.MaxWidth,
        });

    /// <inheritdoc />
    public IStyle Stroke(double width, PdfColor color)
        => Set(Props with
        {
            StrokeWidth = ContentBuilder.NonNegative(width, nameof(width)),
            Stroke = color,
            StrokeTop = null,
            StrokeRight = null,
            StrokeBottom = null,
            StrokeLeft = null,
        });

    /// <inheritdoc />
    public IStyle StrokeSide(BoxSide side, double width, PdfColor color)
    {
        // The width is checked before the side, so a bad width is reported even when the side is
        // unknown. In either case the props stay unchanged.
        SideBorder border = new(ContentBuilder.NonNegative(width, nameof(width)), color);
        return side switch
        {
            BoxSide.Top => Set(Props with { StrokeTop = border }),
            BoxSide.Right => Set(Props with { StrokeRight = border }),
            BoxSide.Bottom => Set(Props with { StrokeBottom = border }),
            BoxSide.Left => Set(Props with { StrokeLeft = border }),
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, "The side is top, right, bottom or left."),
        };
    }

    /// <inheritdoc />
    public IStyle Radius(double points)
        => Set(Props with { Radius = ContentBuilder.NonNegative(points, nameof(points)), Corners = null });

    /// <summary>
    /// Every setter reaches this line only after its checks have passed, so a setter that throws
    /// leaves Props as it was. Returning the builder lets the calls chain.
    /// </summary>
    private StyleBuilder Set(StyleProps props)
    {
        Props = props;
        return this;
    }
}
