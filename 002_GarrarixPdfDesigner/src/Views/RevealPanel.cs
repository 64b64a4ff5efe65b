using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Garrarix.Pdf.Designer.Views
{
    /// <summary>
    /// A one-child Decorator whose Progress (0–1) scales the height it reports, clipping its
    /// child behind it. Toggling IsOpen animates the progress when motion is enabled and the
    /// panel is in a visual tree; otherwise it jumps to the endpoint. A closed panel hides its
    /// child once the fold has finished.</summary>
    public sealed class RevealPanel : Decorator
    {
        public static readonly StyledProperty<bool> IsOpenProperty =
            AvaloniaProperty.Register<RevealPanel, bool>(nameof(IsOpen), true);

        public static readonly StyledProperty<double> ProgressProperty =
            AvaloniaProperty.Register<RevealPanel, double>(nameof(Progress), 1);

        private readonly MotionSlot motion = new();

        static RevealPanel()
        {
            // The reported height is derived from Progress, so each animated value has to trigger
            // a new measure.
            AffectsMeasure<RevealPanel>(ProgressProperty);
            // Clipping is on by default because the child is arranged at full height while the
            // panel reports less.
            ClipToBoundsProperty.OverrideDefaultValue<RevealPanel>(true);
        }

        public bool IsOpen
        {
            get => GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public double Progress
        {
            get => GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsOpenProperty)
            {
                // The task is discarded. A toggle during a running fold starts a new animation
                // from the current Progress.
                _ = AnimateAsync(change.GetNewValue<bool>());
            }
            else if (change.Property == ChildProperty)
            {
                if (Child is { } child)
                {
                    // A child attached while the panel is closed starts hidden.
                    child.IsVisible = IsOpen;
                }
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var child = Child;
            if (child is null || !child.IsVisible)
            {
                return default;
            }
            // Unbounded height lets the child report its full height. For a child 200 tall at
            // Progress 0.25, the panel reports 50.
            child.Measure(availableSize.WithHeight(double.PositiveInfinity));
            var desired = child.DesiredSize;
            // The clamp keeps the reported height between 0 and the child's full height, even if
            // Progress is set out of range.
            return new Size(desired.Width, desired.Height * Math.Clamp(Progress, 0, 1));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child keeps its full measured height: the clip trims, it never squashes.
            Child?.Arrange(new Rect(0, 0, finalSize.Width,
                Math.Max(finalSize.Height, Child.DesiredSize.Height)));
            return finalSize;
        }

        private async Task AnimateAsync(bool open)
        {
            var from = Progress;
            var to = open ? 1.0 : 0.0;
            // The child must be visible before opening, because a hidden child makes the panel
            // measure 0.
            if (Child is { } child && open)
            {
                child.IsVisible = true;
            }
            // The target is stored first, so without animation the panel lands directly on the
            // endpoint.
            Progress = to;
            if (Motion.GetIsEnabled(this) && VisualRoot is not null
                && Math.Abs(from - to) > 1e-3)
            {
                var running = Motion.Play(this, ProgressProperty, from, to, Motion.Quick,
                    motion.Restart());
                motion.Track(running);
                await running.ConfigureAwait(true);
            }
            // IsOpen is read again instead of using open, so a panel reopened during the fold
            // keeps its child visible.
            if (!IsOpen && Child is { } closing)
            {
                closing.IsVisible = false;
            }
        }
    }
}
