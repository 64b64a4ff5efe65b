/*
 * Keeps the bar's style section in step with the selected style and turns its edits into editor
 * changes. LoadSelectedStyle copies a style's own and effective values into the fields, flags,
 * alignment, name and based-on list, raising loadingStyle meanwhile so OnStyleFlagChanged ignores
 * those writes. A flag toggled afterwards goes through WriteStyleSetting. SuggestStyleName and
 * FreeName pick an unused style name. LineParts and LinesValue convert a table's lines attribute
 * to a part set and back, for the line toggle and column-width preset commands.
 */
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The bar's style section — loading a selection's styles into the editable
/// fields, writing a change back through the editor, and the document's named
/// styles as the designer sees them.
/// </summary>
public sealed partial class MainViewModel
{
    // Rebuilt from the merged model rather than maintained incrementally.
    private void RefreshLinkedSheets()
    {
        var sheets = documentStyles?.LinkedSheets ?? [];
        // Skips the rebuild when the sheets are unchanged, so the bound collection is not cleared
        // and refilled for nothing.
        if (sheets.SequenceEqual(LinkedSheets.Select(l => l.Sheet)))
            return;
        LinkedSheets.Clear();
        foreach (var sheet in sheets)
            LinkedSheets.Add(new LinkedSheetItem(sheet));
        OnPropertyChanged(nameof(HasLinkedSheets));
    }

    private StyleFlag[] MakeStyleFlags()
    {
        StyleFlag[] flags =
        [
            new StyleFlag(StyleProperty.Bold, "Bold"),
            new StyleFlag(StyleProperty.Italic, "Italic"),
            new StyleFlag(StyleProperty.Underline, "Underline"),
            new StyleFlag(StyleProperty.Strike, "Strike"),
        ];
        foreach (var flag in flags) flag.Changed = OnStyleFlagChanged;
        return flags;
    }

    private void LoadSelectedStyle(bool keepPending = false)
    {
        // Raised so that OnStyleFlagChanged ignores flag values set here; the finally block lowers
        // it even if loading throws.
        loadingStyle = true;
        try
        {
            var info = SelectedStyleItem?.Info;
            // With no selected style every own value is empty, so every field, flag and choice
            // falls back to its empty or default state.
            string ownValue(StyleProperty property) => info?.Own.GetValueOrDefault(property) ?? string.Empty;
            foreach (var field in StyleFields)
            {
                var own = ownValue(field.Property) ?? string.Empty;
                // A pending edit keeps the value the user is typing when a
                // rebuild comes; the original and placeholder are still reset.
                if (!keepPending || !field.IsPending || field.Value.Trim() == own)
                    field.Value = own;
                field.Original = own;
                field.Placeholder = info?.Effective.GetValueOrDefault(field.Property);
            }
            foreach (var flag in StyleFlags)
            {
                var own = ownValue(flag.Property);
                // An empty own value means the flag shows the effective value it inherits.
                flag.IsInherited = own.Length == 0;
                flag.Value = (own.Length > 0 ? own : info?.Effective.GetValueOrDefault(flag.Property)) == "true";
            }
            var align = ownValue(StyleProperty.Align);
            // Only an own value among the offered choices is shown; otherwise null leaves the
            // placeholder visible.
            StyleAlign = align is { Length: > 0 } && StyleAlignChoices.Contains(align) ? align : null;
            var effectiveAlign = info?.Effective.GetValueOrDefault(StyleProperty.Align);
            // Without an effective alignment the placeholder says "left".
            StyleAlignPlaceholder = effectiveAlign is { Length: > 0 } ? effectiveAlign : "left";
            StyleNameText = info is { IsCustom: true } ? info.Key : string.Empty;
            BasedOnChoices.Clear();
            BasedOnChoices.Add(NoBaseStyle);
            if (info is { IsCustom: true })
            {
                // Every custom style also based on this one — its transitive
                // dependents included — would make a cycle, so never offered.
                var dependents = documentStyles?.Custom
                    .Where(s => IsBasedOn(s.Key, info.Key))
                    .Select(s => s.Key)
                    .ToHashSet(StringComparer.Ordinal) ?? [];
                // Candidates must share the style's origin and not be the style itself or a
                // dependent.
                foreach (var candidate in documentStyles?.Custom ?? [])
                    if (candidate.Key != info.Key && candidate.Origin == info.Origin && !dependents.Contains(candidate.Key))
                        BasedOnChoices.Add(candidate.Key);
            }
            StyleBasedOn = info?.BasedOn ?? NoBaseStyle;
        }
        finally { loadingStyle = false; }
        // A rebuild that keeps pending edits also keeps a pending delete.
        if (!keepPending) IsDeleteStylePending = false;
    }

    /// <summary>Whether <paramref name="ancestor"/> is the base, or a base's base, of the other custom style.</summary>
    private bool IsBasedOn(string name, string ancestor)
    {
        // The seen set stops the walk at a based-on cycle instead of looping forever.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var step = documentStyles?.Find(name)?.BasedOn;
        while (step != null && seen.Add(step))
        {
            if (step == ancestor) return true;
            step = documentStyles?.Find(step)?.BasedOn;
        }
        return false;
    }

    // A fresh name derived from the selected element's kind; "style" without one.
    private string SuggestStyleName()
    {
        var element = SelectedOutlineNode == null ? null : editor?.ElementAt(SelectedOutlineNode.Position);
        // A "text" element suggests "paragraph", "cell" and "box" keep their names, and anything
        // else, or no selection, gives "style".
        var wanted = (element?.LocalName is "text" or "cell" or "box" ? element.LocalName == "text" ? "paragraph" : element.LocalName : null) ?? "style";
        return FreeName(wanted + "-1");
    }

    private string FreeName(string wanted)
    {
        bool free(string name) => documentStyles?.Find(name) == null && DocumentStyles.NameProblem(name) == null;
        if (free(wanted)) return wanted;
        var dash = wanted.LastIndexOf('-');
        // A trailing dash and digits are dropped before numbering: taken "paragraph-1" gives stem
        // "paragraph", so "paragraph-2", "paragraph-3" and so on are tried. A name like "-5" or
        // "a-" keeps its whole text as the stem.
        var stem = dash > 0 && dash < wanted.Length - 1 && wanted[(dash + 1)..].All(char.IsAsciiDigit)
            ? wanted[..dash]
            : wanted;
        // No upper bound: the loop runs until an unused, valid name turns up.
        for (var i = 2; ; i++)
        {
            var candidate = stem + "-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (free(candidate)) return candidate;
        }
    }

    private void OnStyleFlagChanged(StyleFlag flag)
    {
        if (loadingStyle || SelectedStyleItem is not { IsReadOnly: false } item || editor == null)
            return;
        // Compares against the inherited value: when the flag matches it, null is written to drop
        // the style's own setting, so an inherited "true" and a ticked flag clear the setting
        // rather than store "true".
        var wasOn = item.Info.Inherited.TryGetValue(flag.Property, out var own) && own == "true";
        var value = flag.Value == wasOn ? null : flag.Value ? "true" : "false";
        WriteStyleSetting(item, flag.Property, value);
    }

    /// <summary>The parts a display form of <c>lines=</c> shows, unordered.</summary>
    public static IReadOnlySet<string> LineParts(string? value)
    {
        var parts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // "all" expands to every known part; unknown tokens are dropped.
            if (part == "all") parts.UnionWith(TableLineParts.Select(p => p.Part));
            else if (TableLineParts.Any(p => p.Part == part)) parts.Add(part);
        }
        return parts;
    }

    /// <summary>The tokens for a display form of the parts, in <see cref="TableLineParts"/> order.</summary>
    public static string LinesValue(IReadOnlySet<string> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var tokens = TableLineParts.Select(p => p.Part).Where(parts.Contains).ToList();
        // Example: all parts gives "all", none gives "none", and two parts give them
        // space-separated in TableLineParts order.
        return tokens.Count == 0 ? "none" : tokens.Count == TableLineParts.Count ? "all" : string.Join(' ', tokens);
    }

    /// <summary>The table's <c>lines</c>, or empty outside a table.</summary>
    public string TableLinesValue =>
        SelectedOutlineNode is { } node && editor?.TableOf(node.Position) is { } table
            ? table.GetAttribute("lines") ?? string.Empty
            : string.Empty;

    [RelayCommand(CanExecute = nameof(IsInTable))]
    private Task ToggleTableLinePartAsync(string? part)
    {
        if (editor == null || part == null || !TableLineParts.Any(p => p.Part == part)
            || SelectedOutlineNode is not { } node || editor.TableOf(node.Position) is not { } table)
            return Task.CompletedTask;
        var parts = new HashSet<string>(LineParts(table.GetAttribute("lines")), StringComparer.Ordinal);
        // Add returns false when the part was already shown, which turns this into a toggle.
        var on = parts.Add(part);
        if (!on) parts.Remove(part);
        var name = TableLineParts.First(c => c.Part == part).Label.ToLower(System.Globalization.CultureInfo.CurrentCulture);
        // Captured before the edit so the selection returns to the same node afterwards.
        var position = node.Position;
        return EditAsync(() => editor.SetAttributes(
            TemplateEditor.PositionOf(table), (on ? "Show the " : "Hide the ") + name,
            [new KeyValuePair<string, string>("lines", LinesValue(parts))]) is { } result
            ? result with { Selection = position } : null);
    }

    [RelayCommand(CanExecute = nameof(IsInTable))]
    private Task SetColumnWidthPresetAsync(string? preset)
    {
        if (editor == null || SelectedOutlineNode is not { } node || editor.TableOf(node.Position) is not { } table)
            return Task.CompletedTask;
        var count = TemplateEditor.ColumnCount(table);
        // Example with three columns: "even" gives 1fr 1fr 1fr, "first-wide" gives 2fr 1fr 1fr,
        // and "content" gives auto auto auto. A single column stays 1fr for "first-wide", and an
        // unknown preset gives null and changes nothing.
        IReadOnlyList<string>? tracks = preset switch
        {
            "even" => [.. Enumerable.Repeat("1fr", count)],
            "first-wide" => [.. Enumerable.Repeat("1fr", count).Select((t, i) => i == 0 && count > 1 ? "2fr" : t)],
            "content" => [.. Enumerable.Repeat("auto", count)],
            _ => null,
        };
        if (tracks == null) return Task.CompletedTask;
        var name = ColumnWidthPresets.First(c => c.Preset == preset).Label;
        var position = node.Position;
        return EditAsync(() => editor.SetColumnWidths(position, tracks, "Column widths: " + name.ToLower(System.Globalization.CultureInfo.CurrentCulture)));
    }
}
