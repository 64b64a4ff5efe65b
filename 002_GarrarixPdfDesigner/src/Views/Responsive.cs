using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Garrarix.Pdf.Designer.Views
{
    /// <summary>
    /// Width helpers for the panes around the canvas: a pane steps through a ladder of style
    /// classes until its content fits the available width. Every yardstick is a layout
    /// measurement.
    /// </summary>
    internal static class Responsive
    {
        /// <summary>Natural width of an element, measured with unbounded space after
        /// invalidating the element and all its descendants. A hidden element measures 0.</summary>
        public static double NaturalWidth(Layoutable control)
        {
            ArgumentNullException.ThrowIfNull(control);
            if (!control.IsVisible)
            {
                return 0;
            }
            // Descendants are invalidated too, so no element reuses a size it cached under the
            // previous set of step classes.
            foreach (var descendant in control.GetVisualDescendants().OfType<Layoutable>())
            {
                descendant.InvalidateMeasure();
            }
            control.InvalidateMeasure();
            // Unbounded space gives the width the content wants without wrapping or trimming,
            // which is the figure the ladder compares against.
            control.Measure(Size.Infinity);
            return control.DesiredSize.Width;
        }

        /// <summary>Steps the ladder from the widest level: level n sets the first n step
        /// classes and clears the rest, and the first level whose <paramref name="needed"/>
        /// width fits <paramref name="available"/> (or the last level) is kept and returned.
        /// The levels are cumulative, so the active level carries every level below it.</summary>
        public static int Fit(StyledElement host, IReadOnlyList<string> steps,
            double available, Func<double> needed)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(steps);
            ArgumentNullException.ThrowIfNull(needed);
            var level = 0;
            while (level <= steps.Count)
            {
                // Every pass rewrites all the classes, so level n always has exactly the first n
                // set, whatever state the host was in before.
                for (var index = 0; index < steps.Count; index++)
                {
                    host.Classes.Set(steps[index], index < level);
                }
                // The last level stops the loop even when it still does not fit. With three steps
                // and nothing fitting, all three classes stay set and 3 is returned. With no
                // steps, 0 is returned and needed is never called.
                if (level == steps.Count || needed() <= available)
                {
                    break;
                }
                level++;
            }
            return level;
        }
    }
}
