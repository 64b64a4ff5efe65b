using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The text style the caret-following format panel shows.</summary>
/// <param name="Size">The caret paragraph's text size, in points.</param>
/// <param name="Font">The shared face, as the layout names it.</param>
/// <param name="Color">The text colour.</param>
/// <param name="Alignment">The paragraph's alignment.</param>
public sealed record InlineTextStyle(
    double Size,
    SubstituteFont Font,
    Color Color,
    TextAlignment Alignment)
{
    /// <summary>What the panel states when the paragraph carries no text to take a style from.</summary>
    public static InlineTextStyle Default { get; } = new(11, new SubstituteFont(SubstituteFamily.Sans, false, false), Color.FromRgb(22, 27, 38), TextAlignment.Left);

    /// <summary>Reads the paragraph whose text stands inside <paramref name="box"/>.</summary>
    public static InlineTextStyle From(PageScene scene, PageBox box)
    {
        ArgumentNullException.ThrowIfNull(scene);

        List<(double Left, double Baseline, double Right, double Size, TextItem Item)> runs = [];
        foreach (SceneItem item in scene.Items)
        {
            if (item is not TextItem text)
            {
                continue;
            }

            Matrix transform = text.Transform;
            // The type size is the length of the transform's vertical axis, so rotation leaves it
            // unchanged: M21 = 0 and M22 = 12 give 12.
            double size = Math.Sqrt(transform.M21 * transform.M21 + transform.M22 * transform.M22);
            double x = transform.M31;
            double y = transform.M32;
            // A run counts only if it starts within a point of the box's sides and its baseline
            // lies between the box top and 30% of its size below the bottom; zero-size runs are
            // skipped.
            if (size <= 0
                || x < box.X - 1 || x > box.X + box.Width + 1
                || y < box.Y || y > box.Y + box.Height + (size * 0.3))
            {
                continue;
            }

            // The right edge scales the advance by the horizontal axis length, so an advance of
            // 0.5 at scale 12 ends 6 points right of x.
            runs.Add((x, y, x + (text.Advance * Math.Sqrt((transform.M11 * transform.M11) + (transform.M12 * transform.M12))), size, text));
        }
        if (runs.Count == 0)
        {
            return Default;
        }

        // The paragraph's type size is its most-used run size.
        double textSize = runs
            .GroupBy(g => Math.Round(g.Size, 1))
            .OrderByDescending(g => g.Sum(i => Math.Max(i.Right - i.Left, 0.01)))
            .ThenByDescending(g => g.Key)
            .First().Key;
        (double Left, double Baseline, double Right, double Size, TextItem Item) first = runs
            .Where(g => Math.Abs(Math.Round(g.Size, 1) - textSize) < 0.01)
            .MinBy(g => (g.Baseline, g.Left));
        // Only runs whose baseline lies within 30% of the first run's size of that run's baseline
        // count as the paragraph.
        List<(double Left, double Baseline, double Right, double Size, TextItem Item)> paragraph = runs
            .Where(g => Math.Abs(g.Baseline - first.Baseline) < first.Size * 0.3)
            .ToList();

        double indent = paragraph.Min(g => g.Left) - box.X;
        double right = box.X + box.Width - paragraph.Max(g => g.Right);
        // At 11 points the slack is 5.5; at 2 points it stays at 1.5. An indent within the slack
        // always reads as Left, whatever the right gap.
        double slack = Math.Max(1.5, first.Size * 0.5);
        TextAlignment alignment = (indent > slack, right <= slack) switch
        {
            (true, true) => TextAlignment.Right,
            (true, false) when Math.Abs(indent - right) <= slack => TextAlignment.Center,
            _ => TextAlignment.Left,
        };

        // Any brush that is not solid reports the default colour.
        Color color = first.Item.Brush is SolidSceneBrush solid ? solid.Color : Default.Color;
        return new InlineTextStyle(first.Size, first.Item.Font, color, alignment);
    }
}
