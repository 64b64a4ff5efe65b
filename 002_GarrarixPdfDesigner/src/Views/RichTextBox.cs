using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.Utilities;

namespace Garrarix.Pdf.Designer.Views
{
    /// <summary>
    /// A TextBox that renders the run formats of its bound inline edit through a
    /// <see cref="RichTextPresenter"/>. Every editing behaviour is the stock TextBox's; the
    /// control keeps the caret out of parts and mirrors text and selection between itself and
    /// the edit. The owner shows a selection through <see cref="ShowSelection"/>, which is not
    /// written back to the edit.</summary>
    public class RichTextBox : TextBox
    {
        public static readonly StyledProperty<InlineTextEdit?> EditProperty =
            AvaloniaProperty.Register<RichTextBox, InlineTextEdit?>(nameof(Edit));

        private RichTextPresenter? presenter;
        /// <summary>
        /// Set while the control applies values that came from the edit or from ShowSelection, so
        /// the change handlers do not write them back or correct them.
        /// </summary>
        private bool syncing;
        private bool losingFocus;

        /// <summary>The bound inline edit.</summary>
        public InlineTextEdit? Edit
        {
            get => GetValue(EditProperty);
            set => SetValue(EditProperty, value);
        }

        /// <summary>True when the caret sits on the first text line, or no layout exists yet.</summary>
        public bool IsCaretOnFirstLine
        {
            get
            {
                var layout = CaretLine();
                // Without a layout both caret-line queries answer true, so callers treat the text
                // as a single line.
                return layout is null || layout.Value.Index == 0;
            }
        }

        /// <summary>True when the caret sits on the last text line, or no layout exists yet.</summary>
        public bool IsCaretOnLastLine
        {
            get
            {
                var layout = CaretLine();
                return layout is null || layout.Value.Index >= layout.Value.Count - 1;
            }
        }

        /// <summary>
        /// The stock TextBox theme is used. The template's PART_TextPresenter has to be a
        /// RichTextPresenter, or formatting and line queries are skipped.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);

        /// <summary>Shows a caret and selection range in the control without writing it back
        /// to the edit.</summary>
        public void ShowSelection(int start, int end)
        {
            // The clamp uses this control's current Text, not the edit's.
            var length = Text?.Length ?? 0;
            // While syncing is set, these writes reach neither the edit nor the caret correction.
            syncing = true;
            try
            {
                CaretIndex = Math.Clamp(end, 0, length);
                SelectionStart = Math.Clamp(start, 0, length);
                SelectionEnd = Math.Clamp(end, 0, length);
            }
            finally
            {
                syncing = false;
            }
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            presenter = e.NameScope.Find("PART_TextPresenter") as RichTextPresenter;
            if (presenter is not null)
            {
                // The presenter reads the edit's content through its owner.
                presenter.Owner = this;
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Selection changes raised while focus is being lost are not written to the edit.
            losingFocus = true;
            try
            {
                base.OnLostFocus(e);
            }
            finally
            {
                losingFocus = false;
            }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == EditProperty)
            {
                // The old edit is unsubscribed, so a replaced edit no longer drives this control.
                if (change.OldValue is InlineTextEdit old)
                {
                    old.PropertyChanged -= OnEditChanged;
                    old.FocusRequested -= OnFocusRequested;
                }
                if (change.NewValue is InlineTextEdit bound)
                {
                    bound.PropertyChanged += OnEditChanged;
                    bound.FocusRequested += OnFocusRequested;
                }
                // The layout is rebuilt so it picks up the new edit's runs.
                presenter?.Refresh();
            }
            else if (change.Property == CaretIndexProperty && !syncing)
            {
                // Only a collapsed caret is corrected. A range selection may cover parts, and an
                // ended edit is left alone.
                if (Edit is { HasEnded: false } edit && SelectionStart == SelectionEnd)
                {
                    var nextCaret = change.GetNewValue<int>();
                    var previousCaret = change.GetOldValue<int>();
                    var corrected = edit.CaretOutsideParts(nextCaret, previousCaret);
                    if (corrected != nextCaret)
                    {
                        // Corrected synchronously, so the caret never rests inside a part.
                        ShowSelection(corrected, corrected);
                        // The edit is written directly, because ShowSelection suppresses the
                        // write-back.
                        edit.SelectionStart = corrected;
                        edit.SelectionEnd = corrected;
                    }
                }
            }
            else if (change.Property == SelectionStartProperty
                || change.Property == SelectionEndProperty)
            {
                if (!syncing && !losingFocus
                    && Edit is { HasEnded: false } live)
                {
                    // Both ends are copied, so the edit holds the same pair as the control even
                    // when only one end moved.
                    live.SelectionStart = SelectionStart;
                    live.SelectionEnd = SelectionEnd;
                }
            }
        }

        private (int Index, int Count)? CaretLine()
        {
            var layout = presenter?.TextLayout;
            if (layout is null || layout.TextLines.Count == 0)
            {
                return null;
            }
            // The line is looked up for the character at the caret, not its trailing edge.
            return (layout.GetLineIndexFromCharacterIndex(CaretIndex, false),
                layout.TextLines.Count);
        }

        /// <summary>Edit to control: content changes repaint the presenter, text changes are
        /// posted to the UI thread, and selection changes are shown when they differ.</summary>
        private void OnEditChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Events from an edit that is no longer bound are ignored, since it may still be
            // raising them.
            if (sender is not InlineTextEdit edit || edit != Edit)
            {
                return;
            }
            switch (e.PropertyName)
            {
                case nameof(InlineTextEdit.Content):
                    presenter?.Refresh();
                    break;
                case nameof(InlineTextEdit.Text):
                    if (Text != edit.Text)
                    {
                        // Posting also means a text change raised off the UI thread is applied on
                        // it.
                        Dispatcher.UIThread.Post(() =>
                        {
                            // Re-checked: the edit or the text may have changed meanwhile.
                            if (edit == Edit && !edit.HasEnded && Text != edit.Text)
                            {
                                // The caret and selection changes caused by replacing Text are
                                // neither written to the edit nor corrected. They are then
                                // restored from the edit.
                                syncing = true;
                                try
                                {
                                    Text = edit.Text;
                                }
                                finally
                                {
                                    syncing = false;
                                }
                                // ShowSelection clamps to the new Text, so a selection longer than
                                // the text cannot throw.
                                ShowSelection(edit.SelectionStart, edit.SelectionEnd);
                            }
                        });
                    }
                    break;
                case nameof(InlineTextEdit.SelectionStart):
                case nameof(InlineTextEdit.SelectionEnd):
                    // Only differing values are shown, so an echo of the control's own write to
                    // the edit stops here.
                    if (!syncing && (edit.SelectionStart != SelectionStart
                            || edit.SelectionEnd != SelectionEnd))
                    {
                        ShowSelection(edit.SelectionStart, edit.SelectionEnd);
                    }
                    break;
            }
        }

        /// <summary>Edit to control for focus: once loaded, a visible control still bound to
        /// the live edit takes focus and shows the edit's selection.</summary>
        private void OnFocusRequested(object? sender, EventArgs e)
        {
            if (sender is not InlineTextEdit edit)
            {
                return;
            }
            // Loaded priority runs after pending layout, so a control created for this edit can
            // take focus once it is in the tree.
            Dispatcher.UIThread.Post(() =>
            {
                if (edit != Edit || edit.HasEnded || !IsEffectivelyVisible)
                {
                    return;
                }
                Focus(NavigationMethod.Pointer);
                ShowSelection(edit.SelectionStart, edit.SelectionEnd);
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>The text presenter of <see cref="RichTextBox"/>: relays out its text with
    /// per-span run properties taken from the bound edit's rich content.</summary>
    public class RichTextPresenter : TextPresenter
    {
        private static readonly IBrush LinkBrush =
            new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Avalonia.Media.Color.FromRgb(0x25, 0x63, 0xEB));
        private static readonly IBrush PartBrush =
            new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Avalonia.Media.Color.FromRgb(0x6B, 0x72, 0x80));
        private static readonly IBrush PartBackground =
            new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
                Avalonia.Media.Color.FromArgb(0x33, 0x80, 0x80, 0x80));

        public RichTextBox? Owner { get; set; }

        public void Refresh()
        {
            // CreateTextLayout reads the edit's content, so the layout itself has to be rebuilt.
            // Invalidating only the measure would keep the old runs.
            InvalidateTextLayout();
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override TextLayout CreateTextLayout()
        {
            var layout = base.CreateTextLayout();
            var content = Owner?.Edit?.Content;
            var text = Text ?? string.Empty;
            if (content == null
                || content.Runs.All(r => r.Format.IsPlain && !r.IsPart)
                || !string.IsNullOrEmpty(PreeditText)
                || text.Length == 0)
            {
                // Plain content, IME preedit and empty text keep the stock layout.
                return layout;
            }
            // The stock layout's size limits are kept for the styled relayout, and the stock
            // layout itself is disposed.
            var maxWidth = layout.MaxWidth;
            var maxHeight = layout.MaxHeight;
            layout.Dispose();
            return new TextLayout(text, new Typeface(FontFamily, FontStyle,
                    FontWeight, FontStretch),
                FontFeatures, FontSize, Foreground, TextAlignment,
                TextWrapping, TextTrimming.None, null, FlowDirection,
                maxWidth, maxHeight, LineHeight, LetterSpacing, 0,
                Overrides(content, text));
        }

        private List<ValueSpan<TextRunProperties>> Overrides(RichText content, string text)
        {
            // Boundaries are every run end plus both selection ends, so each span has one
            // format and one selection state.
            var boundaries = new SortedSet<int> { 0, text.Length };
            // Run ends are capped at the text length. For runs of 3 and 4 characters over
            // "abcdef", the boundaries are 0, 3 and 6.
            var end = 0;
            foreach (var run in content.Runs)
            {
                end += run.Text.Length;
                boundaries.Add(Math.Min(end, text.Length));
            }
            // The selection may run backwards, so it is normalised before it splits spans.
            var selStart = Math.Min(SelectionStart, SelectionEnd);
            var selEnd = Math.Max(SelectionStart, SelectionEnd);
            // Without a selection foreground brush, spans are not split by the selection.
            var selecting = selEnd > selStart && SelectionForegroundBrush != null;
            if (selecting)
            {
                boundaries.Add(Math.Clamp(selStart, 0, text.Length));
                boundaries.Add(Math.Clamp(selEnd, 0, text.Length));
            }
            // Span sizes scale relative to the edit's style size.
            var baseSize = Owner?.Edit?.Style?.Size is > 0 and var configured
                ? configured
                : InlineTextStyle.Default.Size;
            var inline = new List<ValueSpan<TextRunProperties>>();
            var points = boundaries.ToList();
            // The set is sorted and holds no duplicates, so the points rise strictly and each pair
            // bounds one span.
            for (var index = 0; index < points.Count - 1; index++)
            {
                var start = points[index];
                var length = points[index + 1] - start;
                if (length <= 0)
                {
                    continue;
                }
                // The format is looked up after the span's first character.
                var format = start < content.Length
                    ? content.FormatAt(start + 1)
                    : RunFormat.Plain;
                // Both selection ends are boundaries, so a span's start decides whether the whole
                // span is selected.
                var selected = selecting && start >= selStart && start < selEnd;
                inline.Add(new ValueSpan<TextRunProperties>(start, length,
                    Properties(format, selected, baseSize, content.IsPartAt(start))));
            }
            return inline;
        }

        private GenericTextRunProperties Properties(RunFormat format, bool selected,
            double baseSize, bool part)
        {
            // A span font resolves through the same substitution the canvas uses.
            FontFamily family = format.Font is { } spanFont
                ? PagePainter.Typeface(Rendering.SceneFont.SubstituteFor(spanFont, null)).FontFamily
                : FontFamily;
            var faces = new Typeface(family, format.Italic == true ? FontStyle.Italic : FontStyle,
                format.Bold == true ? FontWeight.Bold : FontWeight, FontStretch);
            // Sizes parse with the invariant culture, so "1.5" reads the same in any locale. For a
            // span size of 14, FontSize 12 and a base of 10, the span is 16.8. Unparsable or
            // non-positive sizes keep FontSize, and the result is never below 1.
            var size = format.Size is { } spanSize
                && double.TryParse(spanSize, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var relative)
                && relative > 0
                    ? Math.Max(1, relative * FontSize / baseSize)
                    : FontSize;
            TextDecorationCollection? decorations = null;
            // A link is underlined even when Underline is not set.
            if (format.Underline == true || format.Strike == true || format.Link != null)
            {
                decorations = [];
                if (format.Underline == true || format.Link != null)
                {
                    decorations.AddRange(TextDecorations.Underline);
                }
                if (format.Strike == true)
                {
                    decorations.AddRange(TextDecorations.Strikethrough);
                }
            }
            // Selected spans take the selection brush; parts are gray on a tinted background;
            // otherwise the span's own color, then the link blue, then the foreground.
            return new GenericTextRunProperties(faces, FontFeatures, size, decorations,
                selected
                    ? SelectionForegroundBrush
                    : part
                        ? PartBrush
                        : format.Color is { } color
                        && Avalonia.Media.Color.TryParse(color, out var colored)
                            ? (IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(colored)
                            : format.Link != null
                                ? LinkBrush
                                : Foreground,
                part && !selected ? PartBackground : null);
        }
    }
}
