/*
 * Supplies the main view's private value converters and the code-built template for one outline
 * row. The converters turn booleans from bindings into a label, a grid length or a newline-joined
 * prompt, and none of them converts back. BuildOutlineRow builds a Border around a five-column
 * Grid whose parts bind by property name to the row's data context, and it registers every mark in
 * the given name scope under its own name.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    sealed class BoolToStringConverter : IValueConverter
    {
        /// <summary>
        /// Only a true value yields text: the parameter string, or "True" when the parameter is not
        /// a string; false, null or any non-bool gives null.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? (parameter as string ?? "True") : null;
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    sealed class BoolToStarConverter : IValueConverter
    {
        /// <summary>
        /// True collapses the row or column to Auto (size to content); anything else, including
        /// null, takes one star share of the remaining space.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? new GridLength(0, GridUnitType.Auto) : new GridLength(1, GridUnitType.Star);

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    sealed class BoolsToJoinedStringConverter : IMultiValueConverter
    {
        /// <summary>
        /// These are the lines shown when the first and second bound values are true.
        /// </summary>
        public object BeforeValue { get; set; } = "Send revision to page 3?";
        public object AfterValue { get; set; } = "How should the copy be inserted?";
        /// <summary>
        /// Example: values [true, false] give only BeforeValue; [true, true] give both joined by a
        /// newline; an empty list or no true value gives an empty string.
        /// </summary>
        public object? Convert(System.Collections.Generic.IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => string.Join("\n", new[] { values.Count > 0 && values[0] is true ? BeforeValue : null, values.Count > 1 && values[1] is true ? AfterValue : null }.Where(s => s is not null));
    }

    /// <summary>Builds one outline row: name, detail, problem marks, and the lock and hidden marks, with the drop-position classes.</summary>
    Control BuildOutlineRow(INameScope scope)
    {
        // The dropHint class is always set; before, after and inside follow the row's drop flags
        // so styles can show where a dragged item would land.
        var row = new Border();
        row.Classes.Add("dropHint");
        row.BindClass("before", new Binding("IsDropBefore"), null);
        row.BindClass("after", new Binding("IsDropAfter"), null);
        row.BindClass("inside", new Binding("IsDropInside"), null);

        // The detail column is the only star column, so it shrinks and trims first while the name
        // and the three mark columns keep their content size.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        row.Child = grid;

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.BindClass("outlineMatch", new Binding("IsMatch"), null);
        grid.Children.Add(title);

        var detail = new TextBlock { Margin = new Thickness(6, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        // An invisible detail takes no layout space, so its left margin vanishes with it.
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        grid.Children.Add(detail);

        // A Panel stacks its children in one cell, so the error, warning and nested marks overlap
        // and their visibility bindings decide what shows.
        var marks = new Panel { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(marks, 2);
        grid.Children.Add(marks);

        PathIcon Mark(string name, string iconKey, double size, string visibleWhen)
        {
            // A missing resource or one that is not a Geometry leaves Data null. Each call
            // registers the same five names, so the scope is expected to be a fresh one per row.
            var mark = new PathIcon { Name = name, Data = this.FindResource(iconKey) as Geometry, Width = size, Height = size };
            scope.Register(name, mark);
            mark.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
            return mark;
        }

        PathIcon ProblemMark(string name, string cssClass, string iconKey, string visibleWhen)
        {
            var mark = Mark(name, iconKey, 12, visibleWhen);
            mark.Classes.Add(cssClass);
            mark.Bind(ToolTip.TipProperty, new Binding("ProblemText"));
            // Screen readers hear the text with a "Problem: " prefix, while the tooltip shows it
            // bare.
            mark.Bind(AutomationProperties.NameProperty, new Binding("ProblemText") { StringFormat = "Problem: {0}" });
            return mark;
        }

        marks.Children.Add(ProblemMark("ErrorMark", "problemError", "IconError", "HasErrorMark"));
        marks.Children.Add(ProblemMark("WarningMark", "problemWarning", "IconProblems", "HasWarningMark"));

        var nestedProblemMark = new Ellipse { Name = "NestedProblemMark", Width = 6, Height = 6 };
        scope.Register("NestedProblemMark", nestedProblemMark);
        // The dynamic resource lets the fill follow theme changes.
        nestedProblemMark.Bind(Shape.FillProperty, new DynamicResourceExtension("WarningTextBrush"));
        nestedProblemMark.Bind(Visual.IsVisibleProperty, new Binding("HasNestedMark"));
        ToolTip.SetTip(nestedProblemMark, "An element inside has a problem");
        AutomationProperties.SetName(nestedProblemMark, "An element inside has a problem");
        marks.Children.Add(nestedProblemMark);

        var lockedMark = Mark("LockedMark", "IconLock", 11, "IsLocked");
        Grid.SetColumn(lockedMark, 3);
        lockedMark.Margin = new Thickness(6, 0, 0, 0);
        lockedMark.Classes.Add("muted");
        ToolTip.SetTip(lockedMark, "Locked: the page does not select or move it");
        AutomationProperties.SetName(lockedMark, "Locked");
        grid.Children.Add(lockedMark);

        var hiddenMark = Mark("HiddenMark", "IconHidden", 12, "IsHidden");
        Grid.SetColumn(hiddenMark, 4);
        hiddenMark.Margin = new Thickness(6, 0, 0, 0);
        hiddenMark.Classes.Add("muted");
        ToolTip.SetTip(hiddenMark, "Hidden on the page; the PDF keeps it");
        AutomationProperties.SetName(hiddenMark, "Hidden");
        grid.Children.Add(hiddenMark);

        // The caller gets the Border; the grid and all marks sit inside it.
        return row;
    }
}
