/*
 * Maps one CSS property, already split into top-level components, onto entries in a CssMapContext
 * that later build an engine style. A property the table marks as not applied is reported through
 * Warn or NotApplied and goes no further. For the rest, a switch on the name checks and converts
 * the value, throwing FormatException when the value is malformed. Each result is passed to
 * context.Add under a key, which is not always the CSS name (font-size becomes "size",
 * background-color becomes "fill"). Some entries carry an action that sets the style; others carry
 * only a value and a null action. Values are computed before the lambdas are built, so the actions
 * capture fixed results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>Maps a named CSS property onto an engine style.</summary>
internal static partial class CssProperties
{
    /// <summary>Applies a property that is not fixed in advance.</summary>
    /// <param name="name">The property to map; one known to the table.</param>
    /// <param name="value">The value, split into its top-level parts.</param>
    /// <param name="context">The map context to write into.</param>
    public static void Map(string name, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        // A property the table knows but does not apply is reported instead
        // of mapped.
        if (!ByName[name].Applied)
        {
            // font-feature-settings is recognised by CSS but has no engine
            // surface. Warn instead of NotApplied.
            if (name == "font-feature-settings")
            {
                // Only font-feature-settings gets a warning with its own code and the value
                // written back as CSS. Every other unapplied name takes the NotApplied path below.
                context.Warn("AXT0223", "OpenType features ('" + CssComponent.ToCss(value)
                    + "') are not applied yet; they reach styles with #125.");
                return;
            }

            // Reached for any name whose table entry has Applied false, apart from
            // font-feature-settings. Nothing is added to the context, so the element keeps
            // whatever style it had.
            context.NotApplied(name);
            return;
        }

        // Cases end with return or break. Either one leaves the method, because nothing follows
        // the switch.
        switch (name)
        {
            // Font families go through their own helper, which writes to the context itself.
            case "font-family":
                FontFamily(value, context);
                return;

            case "font-size":
            {
                // FontSize gives the absolute size. It is always computed, even when a relative
                // length is what reaches the style below.
                var size = FontSize(value, context.Lengths);

                // A percentage, an em size, smaller and larger resolve against the element's
                // parent; everything else is already absolute.
                //
                if ((RelativeToParent(value) ?? CssValues.Keyword(value) switch
                    {
                        "smaller" => new Length(100 / 1.2, LengthUnit.Percent),
                        "larger" => new Length(120, LengthUnit.Percent),
                        _ => (Length?)null,
                    }) is { } relativeSize)
                {
                    // The style gets the relative length, so it resolves against the parent when
                    // drawn, while the absolute size is still passed as the recorded value. For
                    // example, "larger" gives 120%, and "smaller" gives 100 / 1.2, about 83.33%.
                    context.Add(
                        "size",
                        s => s.Size(relativeSize),
                        size);
                    return;
                }

                // Absolute sizes, such as points or named sizes, go to the style unchanged.
                context.Add(
                    "size",
                    s => s.Size(size),
                    size);
                return;
            }

            case "font-weight":
            {
                // Weight turns the weight value into the single bold flag that the style takes.
                var bold = Weight(value);
                context.Add("bold", s => s.Bold(bold));
                return;
            }

            case "font-style":
            {
                // Both italic and oblique turn italics on. Only normal turns them off.
                var italic = Keyword(value, "normal", "italic", "oblique") != "normal";
                context.Add("italic", s => s.Italic(italic));
                return;
            }

            case "color":
            {
                // The parsed color is both applied to the style and recorded as the entry's value.
                var color = CssValues.Color(value);
                context.Add("color", s => s.Color(color), color);
                return;
            }

            case "line-height":
            {
                // A fixed line height stays an absolute length, so it doesn't
                // inherit the font size the way a number does.
                //
                if (FixedLineHeight(value, context.Lengths) is { } leading)
                {
                    // FixedLineHeight gives a number in points, which is wrapped as a point length
                    // here.
                    context.Add(
                        "line-height",
                        s => s.LineHeight(Layout.Length.FromPoints(leading)));
                    return;
                }

                // The non-fixed form, a number for example, goes through LineHeight and scales
                // with the font size.
                var lineHeight = LineHeight(value, context.Lengths);
                context.Add("line-height", s => s.LineHeight(lineHeight));
                return;
            }

            case "text-align":
            {
                // Start maps to Left and end to Right without reference to the text direction. Any
                // keyword not matched, left or start, falls to Left.
                var align = Keyword(value, "left", "right", "center", "justify", "start", "end") switch
                {
                    "right" or "end" => Layout.Align.Right,
                    "center" => Layout.Align.Center,
                    "justify" => Layout.Align.Justify,
                    _ => Layout.Align.Left,
                };

                // Only the alignment enum is stored, so the original keyword is gone after this
                // point.
                context.Add("align", s => s.Align(align));
                return;
            }

            case "text-decoration" or "text-decoration-line":
                // Both the shorthand and the longhand go to one helper, which also receives the
                // name.
                Decoration(name, value, context);
                return;

            case "font-feature-settings":
            {
                // The features are read from the value written back as CSS text, not from the
                // components.
                context.Add("features", s => s.Features(FeatureTags(CssComponent.ToCss(value))));
                return;
            }

            case "vertical-align":
            {
                // The keyword is trimmed and lower-cased, so "SUPER" and "Super" behave like
                // "super".
                var keyword = CssComponent.ToCss(value).Trim().ToLowerInvariant();

                // Super is the keyword this engine draws as a superscript.
                // `baseline` restores the normal position, so it clears it.
                //
                if (keyword is "super" or "baseline")
                {
                    // Superscript is set to false for baseline, which clears an earlier
                    // superscript.
                    var super = keyword == "super";
                    context.Add("superscript", s => s.Superscript(super));
                    return;
                }

                // Any other value is read as a length through a copy of the lengths context with
                // its Percent base cleared. A positive or negative result becomes the rise.
                var raise = CssValues.Length(value, context.Lengths with { Percent = null });
                context.Add("rise", s => s.Rise(raise));
                return;
            }

            case "text-indent":
            {
                // Relative keeps em or percentage units as a Length, so they can resolve at layout
                // time.
                var indent = Relative(value, context.Lengths);

                context.Add(
                    "text-indent",
                    s =>
                    {
                        // A length that is not in points is passed as a Length and resolves later.
                        // A point length is passed as its bare number. Both calls pass false as
                        // the second argument.
                        if (indent.Unit != LengthUnit.Point)
                        {
                            s.TextIndent(indent, false);
                        }
                        else
                        {
                            s.TextIndent(indent.Value, false);
                        }
                    });

                return;
            }

            case "letter-spacing":
            {
                // Normal is the font's own spacing, which is what no addition means.
                //
                var spacing = CssComponent.ToCss(value).Trim().Equals("normal", StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : CssValues.Length(value, context.Lengths with { Percent = null });

                // The spacing is added to the font's own spacing, so the 0 that normal gives
                // leaves text as the font sets it.
                context.Add("letter-spacing", s => s.LetterSpacing(spacing));
                return;
            }

            case "orphans" or "widows":
            {
                // The value is trimmed, but NumberStyles.None accepts no sign, inner whitespace or
                // decimal point. "3" passes; "-1", "+2" and "2.0" fail to parse.
                var text = CssComponent.ToCss(value).Trim();
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var lines) || lines < 1 || lines > 1000)
                {
                    // Counts that parse but fall outside 1 to 1000 are rejected with the same
                    // message, so 0 fails here too.
                    throw new FormatException(
                        "'" + text + "' is not a number of lines; give a whole number, 1 or more.");
                }

                // "orphans" is the lines that must stay at the bottom of the page
                // an element breaks across; widows is the lines that must go
                // with it, at the top of the next page.
                //
                context.Add(name, name == "orphans"
                    ? (Action<Layout.IStyle>)(s => s.Orphans(lines))
                    : (Action<Layout.IStyle>)(s => s.Widows(lines)));
                // The CSS name is used as the key, and the cast picks Orphans or Widows with the
                // parsed count.
                return;
            }

            case "hyphens":
            {
                // Only auto turns hyphenation on. Manual and none both give false.
                var hyphenate = Keyword(value, "auto", "manual", "none") == "auto";
                context.Add("hyphenate", s => s.Hyphenate(hyphenate));
                return;
            }

            case "direction":
            {
                // The keyword is limited to ltr or rtl before AxtValues converts it to the
                // engine's direction.
                var direction = AxtValues.Direction(Keyword(value, "ltr", "rtl"));
                context.Add("direction", s => s.Direction(direction));
                return;
            }

            case "writing-mode":
            {
                // Only the three listed writing modes reach the AxtValues conversion.
                var mode = AxtValues.WritingMode(Keyword(value, "horizontal-tb", "vertical-rl", "vertical-lr"));
                context.Add("writing-mode", s => s.WritingMode(mode));
                return;
            }

            case "text-orientation":
            {
                // Sideways and sideways-right both become Sideways. Mixed, the only other listed
                // keyword, falls to Mixed.
                var orientation = Keyword(value, "mixed", "upright", "sideways", "sideways-right") switch
                {
                    "upright" => TextOrientation.Upright,
                    "sideways" or "sideways-right" => TextOrientation.Sideways,
                    _ => TextOrientation.Mixed,
                };

                context.Add("text-orientation", s => s.TextOrientation(orientation));
                return;
            }

            case "text-combine-upright":
            {
                // A single keyword is tried first. Anything else, including the digits form,
                // leaves keyword matching neither all nor none.
                var keyword = CssValues.Keyword(value);

                // `all` asks for the whole run in one em square; `none` turns
                // that off.
                //
                if (keyword == "all" || keyword == "none")
                {
                    // True for all and false for none. Both write to the same combine-upright key,
                    // so none clears an earlier all.
                    var combine = CssValues.Keyword(value) == "all";
                    context.Add("combine-upright", s => s.CombineUpright(combine));
                    return;
                }

                // Digits is matched on the first part without regard to case. "DIGITS 3" is
                // accepted as well.
                var parts = CssValues.Parts(value);
                if (parts != null && parts.Count >= 1 && parts[0] is { } digitsPart
                    && digitsPart.Is(CssTokenKind.Ident) && digitsPart.Token.Value.Equals("digits", StringComparison.OrdinalIgnoreCase))
                {
                    // With no count given, digits combines two positions.
                    var positions = 2;
                    if (parts.Count == 2)
                    {
                        // An optional run-length opts out of the default two.
                        //
                        if (!parts[1].Is(CssTokenKind.Number))
                        {
                            throw new FormatException(
                                "'" + CssComponent.ToCss(value) + "': digits takes a whole number from 2 to 4, such as digits 2.");
                        }

                        // The number must be whole and from 2 to 4. "digits 3" gives 3. "digits
                        // 2.5" and "digits 5" throw.
                        var number = parts[1].Token.Number;
                        if (number != System.Math.Floor(number) || number < 2 || number > 4)
                        {
                            throw new FormatException(
                                "'" + CssComponent.ToCss(value) + "': digits takes a whole number from 2 to 4, such as digits 2.");
                        }

                        positions = (int)number;
                    }
                    else if (parts.Count != 1)
                    {
                        // Three or more parts, such as "digits 2 3", are rejected.
                        throw new FormatException(
                            "'" + CssComponent.ToCss(value) + "': digits takes a whole number from 2 to 4, such as digits 2.");
                    }

                    var groups = positions;
                    // CombineDigits shares the combine-upright key with the all and none form, so
                    // the later entry wins.
                    context.Add("combine-upright", s => s.CombineDigits(groups));
                    return;
                }

                // Any other shape is still validated against the keywords.
                //
                Keyword(value, "none", "all");
                return;
            }

            case "margin":
                // The shorthand is split into sides by its helper.
                Margin(value, context);
                return;

            case "margin-top":
            {
                // The margin is checked to be non-negative and applied as space before the block,
                // under the space-before key rather than margin-top.
                var before = NonNegative(Relative(value, context.Lengths), value);
                context.Add("space-before", s => SpaceBefore(s, before));
                return;
            }

            case "margin-bottom":
            {
                // Same as margin-top, for the space after the block.
                var after = NonNegative(Relative(value, context.Lengths), value);
                context.Add("space-after", s => SpaceAfter(s, after));
                return;
            }

            case "padding":
                // The padding shorthand is split into sides by its helper.
                Padding(value, context);
                return;

            case "padding-top":
            {
                // Each padding side keeps its CSS name as the key. The length is checked to be
                // non-negative and recorded as the value as well.
                var paddingTop = NonNegative(Relative(value, context.Lengths), value);
                context.Add(name, s => s.PaddingTop(paddingTop), paddingTop);
                return;
            }

            case "padding-right":
            {
                var paddingRight = NonNegative(Relative(value, context.Lengths), value);
                context.Add(name, s => s.PaddingRight(paddingRight), paddingRight);
                return;
            }

            case "padding-bottom":
            {
                var paddingBottom = NonNegative(Relative(value, context.Lengths), value);
                context.Add(name, s => s.PaddingBottom(paddingBottom), paddingBottom);
                return;
            }

            case "padding-left":
            {
                var paddingLeft = NonNegative(Relative(value, context.Lengths), value);
                context.Add(name, s => s.PaddingLeft(paddingLeft), paddingLeft);
                return;
            }

            case "margin-left" or "margin-right":
            {
                // `auto` would centre the block, but a block runs the full
                // width, so there is nowhere to centre it to.
                //
                Layout.Length side;
                // Auto is reported as not applied, but a zero margin is still added, so auto
                // overrides any margin set earlier.
                if (CssValues.Keyword(value) == "auto")
                {
                    context.NotApplied(name, "auto does not centre a block; it counts as 0");
                    side = Layout.Length.FromPoints(0);
                }
                else
                {
                    // Left and right margins can be negative here; unlike the top and bottom
                    // margins, they do not go through NonNegative.
                    side = Relative(value, context.Lengths);
                }

                // The cast on the first lambda gives the conditional expression its delegate type.
                context.Add(
                    name,
                    name == "margin-left" ? (Action<Layout.IStyle>)(s => s.MarginLeft(side)) : s => s.MarginRight(side),
                    side);
                return;
            }

            case "border-radius":
            {
                // A slash gives each axis its own value. It must not read as the
                // shorthand's own multi-value line, so it is checked first.
                //
                if (value.Any(p => p.Is(CssTokenKind.Delim) && p.Token.Value == "/"))
                {
                    // For "10pt / 20pt", EllipticalRadii gives a horizontal and a vertical radius
                    // for each corner.
                    var elliptical = EllipticalRadii(value, context.Lengths);
                    context.Add("radius", s => s.Radius(elliptical));
                    break;
                }

                // One number is the same radius at every corner, which keeps the
                // corners square when it is zero.
                //
                if (Uniform(value, context.Lengths, "border-radius", null) is { } radius)
                {
                    // Uniform returns null when the value is not one radius, and the code then
                    // drops to the per-corner form.
                    context.Add("radius", s => s.Radius(radius));
                    break;
                }

                // Each corner is read with no percentage base and must be non-negative. The part
                // is wrapped in a one-element list so NonNegative can name it in its message.
                var parts = CssValues.Parts(value).Select(p => NonNegative(CssValues.Length(p, context.Lengths with { Percent = null }), [p])).ToList();
                // The CSS corner order is top-left, top-right, bottom-right, bottom-left. "4 8"
                // gives 4, 8, 4, 8, and "4 8 12" gives 4, 8, 12, 8, so each missing corner copies
                // the one opposite it.
                var (topLeft, topRight, bottomRight, bottomLeft) = parts.Count switch
                {
                    2 => (parts[0], parts[1], parts[0], parts[1]),
                    3 => (parts[0], parts[1], parts[2], parts[1]),
                    _ => (parts[0], parts[1], parts[2], parts[3]),
                };

                context.Add("radius", s => s.Radius(topLeft, topRight, bottomRight, bottomLeft));
                break;
            }

            case "border-top-left-radius" or "border-top-right-radius" or "border-bottom-right-radius" or "border-bottom-left-radius":
                // A single corner name goes to CornerRadius, which is told which corner it is.
                CornerRadius(name, value, context);
                break;

            case "background-color":
            {
                var fill = CssValues.Color(value);
                // The background color is stored under fill, both as the style action and as the
                // value.
                context.Add("fill", s => s.Fill(fill), fill);
                return;
            }

            case "background":
                // The background shorthand is handled by its own helper.
                Background(value, context);
                return;

            case "opacity":
                // Opacity has no style action; only the value from Opacity is recorded.
                context.Add("opacity", null, Opacity(value));
                return;

            case "min-width" or "max-width":
                // Both width limits share one helper, which is told which limit it is.
                BoxWidthLimit(name, value, context);
                return;

            case "max-height":
            {
                // "none" removes the ceiling a template inherited.
                //
                if (CssValues.Keyword(value) == "none")
                {
                    // None adds nothing, so no height limit is recorded for this element.
                    return;
                }

                // The limit has no percentage base. NaN, infinity and negative results are all
                // rejected below.
                var limit = CssValues.Length(value, context.Lengths with { Percent = null });
                if (!double.IsFinite(limit) || limit < 0)
                {
                    throw new FormatException(
                        "'" + CssComponent.ToCss(value) + "' must be zero or more.");
                }

                // Only the value is recorded, under max-height; no style action is attached.
                context.Add(
                    name,
                    null,
                    limit);
                return;
            }

            case "background-image":
                // The background image and its size go through their own helpers.
                BackgroundImage(value, context);
                return;

            case "background-size":
                BackgroundSize(value, context);
                return;

            case "background-repeat":
            {
                // PerLayer applies the conversion to each comma-separated layer.
                var repeats = PerLayer(value, part => Repeat(BackgroundRepeat(part)));

                // For one layer, its own entry is passed. For several, the first layer's entry is
                // passed with the whole list attached as RepeatLayers.
                Picture(
                    context,
                    "background-repeat",
                    repeats.Count <= 1
                        ? repeats[0]
                        : repeats[0] with { RepeatLayers = repeats });
                return;
            }

            case "background-position":
            {
                var positions = PerLayer(value, part =>
                {
                    // A part that BackgroundPosition does not resolve gives null for its layer.
                    if (BackgroundPosition(part, context) is not { } position)
                    {
                        return null;
                    }

                    var (align, offset) = position;
                    return new BackgroundPictureProps { Align = align, Offset = offset };
                });

                // This follows the same scheme as repeat: one entry alone, or the first with all
                // layers in PositionLayers.
                Picture(
                    context,
                    "background-position",
                    positions.Count <= 1
                        ? positions[0]
                        : positions[0] with { PositionLayers = positions });
                return;
            }

            case "min-height" or "height":
            {
                // min-height and height share this check: a finite length of zero or more, with no
                // percentage base.
                var limit = CssValues.Length(value, context.Lengths with { Percent = null });
                if (!double.IsFinite(limit) || limit < 0)
                {
                    throw new FormatException(
                        "'" + CssComponent.ToCss(value) + "' must be zero or more.");
                }

                // Both record only the value under their own CSS name.
                context.Add(
                    name,
                    null,
                    limit);
                return;
            }

            case "transform":
            {
                // Parsed once at mapping time, so a typo is reported here.
                // Reference-box percentages resolve at draw time against the
                // box itself, so any box size parses here.
                //
                var text = CssComponent.ToCss(value).Trim();
                // The matrix is built on a 100 by 100 sample box and then thrown away. The call
                // only serves to reject bad text now.
                Graphics.PdfMatrix3D.ParseCss(text, 100, 100);

                // The text as written is stored, and "none" in any case is stored as null.
                context.Add(
                    "transform",
                    null,
                    text.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : text);
                return;
            }

            case "transform-origin" or "perspective-origin":
            {
                // Parsed once at mapping time, against a sample box, so a
                // misspelled keyword is a mapping error rather than the
                // silent default at draw time.
                //
                var text = CssComponent.ToCss(value).Trim();
                // The resolved point is discarded; only the checking matters, and the trimmed text
                // is stored.
                TransformOrigin.Resolve(text, new Rect(0, 0, 100, 100));

                context.Add(name, null, text);
                return;
            }

            case "backface-visibility":
                // Stored as a flag: true only for hidden.
                context.Add(
                    name,
                    null,
                    Keyword(value, "visible", "hidden") == "hidden");
                return;

            case "transform-style":
                // True only for preserve-3d. Flat gives false.
                context.Add(
                    name,
                    null,
                    Keyword(value, "flat", "preserve-3d") == "preserve-3d");
                return;

            case "perspective":
            {
                // The distance is read back from the projection CSS builds for
                // it. Zero and "none" leave the flattening projection in place.
                //
                var text = CssComponent.ToCss(value).Trim();
                // The value is wrapped in a perspective() function so the same parser builds its
                // matrix.
                var matrix = Graphics.PdfMatrix3D.ParseCss(
                    "perspective(" + text + ")", 100, 100);

                // The projection puts -1 over the distance in M34, so the distance is -1 / M34.
                // For example, an M34 of -0.002 gives 500. An M34 of 0 is stored as 0.
                context.Add(
                    name,
                    null,
                    matrix.M34 == 0 ? 0 : -1 / matrix.M34);
                return;
            }

            case "anchor-name" or "position-anchor":
                // Both anchor names store what AnchorName returns.
                context.Add(name, null, AnchorName(value));
                return;

            case "position":
            {
                // A block flow already stacks elements, so static, relative and
                // sticky lay out where the box would have gone anyway. Only the
                // keywords that move the element out of that flow change it.
                //
                var position = Keyword(value, "static", "relative", "absolute", "fixed", "sticky");
                // Absolute and fixed leave the switch without adding or reporting anything here.
                if (position is "absolute" or "fixed")
                {
                    break;
                }

                // Static, relative and sticky are reported as not applied, with the keyword named
                // in the message.
                context.NotApplied(name, "'" + position + "' does not change the layout; anchor positioning places content as if it were absolute");
                return;
            }

            case "right" or "bottom" or "top" or "left":
                // An inset that gives nothing to keep is dropped.
                //
                if (AnchorInset(name, value, context) is not { } inset)
                {
                    return;
                }

                context.Add(name, null, inset);
                return;

            case "position-area":
                // The area value from PositionArea is stored as it is.
                context.Add(name, null, PositionArea(value));
                return;

            case "display":
            {
                // Block, grid, inline, inline-block and none all reach the
                // engine as something it can draw; the rest keep the element's
                // own layout.
                //
                var display = Keyword(value, "none", "block", "inline", "inline-block", "grid", "flex", "table", "table-row", "table-cell", "contents");
                // The five drawable keywords are stored as text under display.
                if (display == "none" || display is "block" or "grid" or "inline" or "inline-block")
                {
                    context.Add("display", null, display);
                    return;
                }

                // Flex, table, table-row, table-cell and contents are reported, and no display
                // entry is added.
                context.NotApplied(name, "none, block, grid, inline and inline-block change how an element renders; '" + display + "' keeps the element's own layout");
                return;
            }

            case "text-transform":
            {
                // The keyword a template writes is the keyword that acts, so a
                // value this engine cannot honour says so instead of drawing the
                // text as written, which would read as a bad copy of the design.
                //
                var transform = Keyword(value, "none", "uppercase", "lowercase", "capitalize", "full-width", "full-size-kana");
                // These two keywords pass the Keyword check but are reported instead of stored.
                if (transform is "full-width" or "full-size-kana")
                {
                    context.NotApplied(name, "'" + transform + "' is not supported; uppercase, lowercase, capitalize and none are");
                    return;
                }

                // The remaining keywords, none, uppercase, lowercase and capitalize, are stored as
                // text.
                context.Add(name, null, transform);
                return;
            }

            case "white-space":
            {
                // break-spaces is pre-wrap for the trailing spaces this engine
                // keeps, so it maps onto pre-wrap.
                //
                var keyword = Keyword(value, "normal", "nowrap", "pre", "pre-wrap", "pre-line", "break-spaces");
                // Every other white-space keyword is stored unchanged.
                context.Add(name, null, keyword == "break-spaces" ? "pre-wrap" : keyword);
                return;
            }

            case "grid-template-columns":
            {
                // The widths a template keeps travel as text to the grid engine,
                // so validate them here, where a mistake belongs to the
                // stylesheet and says so, rather than where the box is built.
                //
                var text = CssComponent.ToCss(value).Trim();
                // CheckTracks checks the track list, and the text it returns is stored. None
                // becomes a single "1fr" track.
                context.Add(name, null, text.Equals("none", StringComparison.OrdinalIgnoreCase) ? "1fr" : TemplateAttributeDefinition.CheckTracks(text));
                return;
            }

            case "gap":
            {
                // One length names both gaps; two name them in order, so the
                // gap between rows comes before the one between tracks.
                //
                var parts = CssValues.Parts(value);
                // Zero parts or more than two are rejected.
                if (parts.Count is < 1 or > 2)
                {
                    throw new FormatException(
                        "'" + CssComponent.ToCss(value) + "' is not a gap; write one length, or a row gap and a column gap.");
                }

                // parts[^1] is the last part, which is the same as parts[0] when only one is
                // given. So "10pt" sets both gaps to 10pt, and "10pt 20pt" gives a row gap of 10pt
                // and a column gap of 20pt.
                context.Add("row-gap", null, Gap(parts[0], context.Lengths));
                context.Add("column-gap", null, Gap(parts[^1], context.Lengths));
                return;
            }

            case "column-gap" or "row-gap":
            {
                // The single-gap longhands take exactly one part, which Gap converts.
                var parts = CssValues.Parts(value);
                if (parts.Count != 1)
                {
                    throw new FormatException(
                        "'" + CssComponent.ToCss(value) + "' is not one length.");
                }

                context.Add(name, null, Gap(parts[0], context.Lengths));
                return;
            }

            case "align-items" or "align-self":
            {
                // Baseline needs text metrics a cell does not keep, so it is
                // reported and the cell keeps the top.
                //
                var keyword = Keyword(value, "auto", "normal", "stretch", "start", "end", "center", "flex-start", "flex-end", "self-start", "self-end", "baseline");
                // Baseline is reported, and no alignment entry is added.
                if (keyword == "baseline")
                {
                    context.NotApplied(name, "'baseline' is not supported; the cell keeps the top");
                    return;
                }

                // Auto stores null. Center maps to Middle and the three end forms to Bottom.
                // Stretch, normal, start and the other start forms all become Top.
                context.Add(name, null, keyword switch
                {
                    "auto" => default(Layout.VerticalAlign?),
                    "center" => Layout.VerticalAlign.Middle,
                    "end" or "flex-end" or "self-end" => Layout.VerticalAlign.Bottom,
                    _ => Layout.VerticalAlign.Top,
                });
                return;
            }

            case "justify-content" or "align-content":
            {
                var keyword = Keyword(
                    value,
                    "normal", "stretch", "start", "end", "center", "left", "right",
                    "flex-start", "flex-end", "space-between", "space-around",
                    "space-evenly", "baseline");
                // Baseline is reported here too, and nothing is stored.
                if (keyword == "baseline")
                {
                    context.NotApplied(name, "'baseline' is not supported; the tracks stay at the start");
                    return;
                }

                // Center, the end forms and the three space keywords map to their own
                // distributions. Normal, stretch, start, left and flex-start fall to Start.
                context.Add(name, null, keyword switch
                {
                    "center" => GridDistribution.Center,
                    "end" or "right" or "flex-end" => GridDistribution.End,
                    "space-between" => GridDistribution.SpaceBetween,
                    "space-around" => GridDistribution.SpaceAround,
                    "space-evenly" => GridDistribution.SpaceEvenly,
                    _ => GridDistribution.Start,
                });
                return;
            }

            case "justify-self" or "justify-items":
            {
                // `auto` keeps the alignment a template gave the container.
                //
                var keyword = Keyword(value, "auto", "normal", "stretch", "start", "end", "center", "left", "right", "flex-start", "flex-end", "self-start", "self-end", "baseline");
                // Baseline is accepted here without a report and falls to Left, like normal,
                // stretch and the start forms. Auto stores null.
                context.Add(name, null, keyword switch
                {
                    "auto" => default(Layout.Align?),
                    "center" => Layout.Align.Center,
                    "end" or "right" or "flex-end" or "self-end" => Layout.Align.Right,
                    _ => Layout.Align.Left,
                });

                return;
            }

            case "break-after" or "break-before" or "page-break-after" or "page-break-before":
            {
                // Before and after are the same fragment at different ends of
                // the element, so either name maps onto its own property.
                //
                var keyword = Keyword(value, "auto", "avoid", "page", "always", "left", "right", "recto", "verso", "avoid-page", "column", "avoid-column");
                // The legacy page-break names share keys with the modern ones. "page-break-before"
                // ends in "before" and becomes break-before.
                var property = name.EndsWith("before", StringComparison.Ordinal) ? "break-before" : "break-after";

                if (keyword is "page" or "always")
                {
                    // The same key can hold a bool, a BreakTo or a string. True forces a page
                    // break, and false from auto clears it.
                    context.Add(property, null, true);
                    return;
                }

                if (keyword is "right" or "recto")
                {
                    // Right and recto both ask to break to a right-hand page.
                    context.Add(property, null, Layout.BreakTo.Right);
                    return;
                }

                if (keyword is "left" or "verso")
                {
                    context.Add(property, null, Layout.BreakTo.Left);
                    return;
                }

                if (keyword == "auto")
                {
                    context.Add(property, null, false);
                    return;
                }

                if (keyword is "avoid" or "avoid-page")
                {
                    // Both avoid forms are stored as the text "avoid".
                    context.Add(property, null, "avoid");
                    return;
                }

                // Column and avoid-column pass the Keyword check but reach this report.
                context.NotApplied(name, "'" + keyword + "' is not supported; page, avoid and auto are");
                return;
            }

            case "box-decoration-break":
                // Clone maps to Closed and slice to Open.
                context.Add(
                    name,
                    null,
                    Keyword(value, "slice", "clone") == "clone" ? Layout.BoxSplit.Closed : Layout.BoxSplit.Open);
                return;

            case "break-inside" or "page-break-inside":
            {
                // Only the keeping values mean anything here; auto changes
                // nothing, so it maps to the default and reports nothing.
                //
                var keyword = Keyword(value, "auto", "avoid", "avoid-page", "avoid-column");
                // Avoid-column is accepted, but like auto it stores false.
                context.Add("break-inside", null, keyword is "avoid" or "avoid-page");
                return;
            }

            case "width":
                // Width, the column count and the column rule are each handled by a helper.
                Width(value, context);
                return;

            case "columns" or "column-count":
                ColumnCount(name, value, context);
                return;

            case "column-rule":
                ColumnRule(value, context);
                return;

            case "column-rule-color":
                // The rule color is recorded as a value only.
                context.Add("column-rule-color", null, CssValues.Color(value));
                return;

            case "column-rule-style":
            {
                var parts = CssValues.Parts(value);
                // The style must be exactly one identifier. "solid dashed" or a number is
                // rejected.
                if (parts.Count != 1 || !parts[0].Is(CssTokenKind.Ident))
                {
                    throw new FormatException(
                        "'" + CssComponent.ToCss(value) + "': give one rule style, such as solid, dashed or none.");
                }

                // The identifier is lower-cased before SideStyle. A null result is stored as the
                // text "none", and the object cast lets ?? join the two types.
                context.Add("column-rule-style", null, (object?)SideStyle(parts[0].Token.Value.ToLowerInvariant(), context) ?? "none");
                return;
            }

            case "column-rule-width":
            {
                var parts = CssValues.Parts(value);
                if (parts.Count != 1)
                {
                    throw new FormatException(
                        "'" + CssComponent.ToCss(value) + "' is not one width.");
                }

                // The width goes through BorderWidth with no percentage base, so the rule takes
                // the same widths as a border side.
                context.Add("column-rule-width", null, BorderWidth(parts[0], context.Lengths with { Percent = null }));
                return;
            }

            case "column-fill":
                // Balance and balance-all both store true. Only auto stores false.
                context.Add("column-fill", null, Keyword(value, "balance", "balance-all", "auto") != "auto");
                return;

            case "column-span":
                // True only for all; none stores false.
                context.Add("column-span", null, Keyword(value, "none", "all") == "all");
                return;

            case "float":
            {
                // Inline-start and inline-end map to fixed sides, regardless of direction. None
                // stores null.
                context.Add(
                    name,
                    null,
                    Keyword(value, "none", "left", "right", "inline-start", "inline-end") switch
                    {
                        "left" or "inline-start" => Layout.Side.Left,
                        "right" or "inline-end" => Layout.Side.Right,
                        _ => default(Layout.Side?),
                    });
                return;
            }

            case "shape-outside":
                // The float shape is built by ShapeOutside.
                ShapeOutside(value, context);
                return;

            case "shape-margin":
                // The shape margin is a non-negative length with no percentage base.
                context.Add(
                    name,
                    null,
                    NonNegative(CssValues.Length(value, context.Lengths with { Percent = null }), value));

                return;

            case "initial-letter":
                // The initial letter is handled by its own helper.
                InitialLetter(value, context);
                return;

            case "content":
            {
                // Generated content, counters and string-set are parsed by CssGeneratedContent,
                // and its results are stored under the CSS name.
                context.Add(name, null, CssGeneratedContent.Content(value, context));
                return;
            }

            case "counter-set" or "counter-reset" or "counter-increment":
                context.Add(name, null, CssGeneratedContent.Counters(name, value));
                return;

            case "string-set":
                context.Add(name, null, CssGeneratedContent.StringSet(value, context));
                return;

            default:
                // Every name that no case above matches goes to Border, which maps it or rejects
                // it.
                Border(name, value, context);
                return;
        }
    }

}
