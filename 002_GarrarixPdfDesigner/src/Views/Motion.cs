using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The editor's motion vocabulary: three durations and one ease.
/// </summary>
public static class Motion
{
    public static readonly TimeSpan Quick = TimeSpan.FromMilliseconds(140);
    public static readonly TimeSpan Normal = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan Slow = TimeSpan.FromMilliseconds(240);

    /// <summary>The attached flag <see cref="FadeIn"/> consults before animating.</summary>
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsEnabled", typeof(Motion), defaultValue: true, inherits: true);

    /// <summary>The clock tweens run on; the frame clock when unset.</summary>
    internal static IMotionClock? Clock { get; set; }

    public static bool GetIsEnabled(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// The real clock: frames are requested from the host's top level.
    /// </summary>
    private sealed class FrameClock : IMotionClock
    {
        public static FrameClock Instance { get; } = new();

        public bool RequestFrame(Visual host, Action<TimeSpan> onFrame)
        {
            if (TopLevel.GetTopLevel(host) is not { } root)
            {
                return false;
            }

            root.RequestAnimationFrame(onFrame);
            return true;
        }
    }

    /// <summary>
    /// A transition as a directly observable write, one per frame.
    /// </summary>
    private sealed class Tween
    {
        private readonly Visual _host;
        private readonly AvaloniaObject _target;
        private readonly StyledProperty<double> _property;
        private readonly double _from;
        private readonly double _to;
        private readonly TimeSpan _overTime;
        private readonly IMotionClock _clock;
        private readonly TaskCompletionSource _done = new();
        private IDisposable? _frame;
        private TimeSpan? _start;
        private CancellationTokenRegistration _registration;

        public Tween(
            Visual host, AvaloniaObject target, StyledProperty<double> property,
            double from, double to, TimeSpan duration, IMotionClock clock)
        {
            _host = host;
            _target = target;
            _property = property;
            _from = from;
            _to = to;
            _overTime = duration;
            _clock = clock;
        }

        public Task Start(CancellationToken cancellationToken)
        {
            // An already-cancelled token or a zero or negative duration completes at once without
            // writing anything, so the property keeps its current value.
            if (cancellationToken.IsCancellationRequested || _overTime <= TimeSpan.Zero)
            {
                return Task.CompletedTask;
            }

            // The start value is written before the first frame arrives, so the property never
            // shows its resting value for one frame first.
            Show(_from);
            // Cancelling runs Finish, which drops the animated value, so a cancelled tween leaves
            // the property at its base value rather than mid-way.
            _registration = cancellationToken.Register(Finish);

            // Only the real clock gets this fallback: it fires one second after the duration, and
            // Finish ignores a second call.
            if (_clock is FrameClock)
            {
                // Finishes the tween even if frames stop arriving.
                DispatcherTimer.RunOnce(Finish, _overTime + TimeSpan.FromSeconds(1));
            }

            Next();
            return _done.Task;
        }

        private void Next()
        {
            // A host with no top level cannot get frames, so the tween finishes at once instead of
            // never completing.
            if (_done.Task.IsCompleted || _clock.RequestFrame(_host, OnFrame))
            {
                return;
            }

            Finish();
        }

        private void OnFrame(TimeSpan now)
        {
            if (_done.Task.IsCompleted)
            {
                return;
            }

            // The first frame's timestamp becomes the start, so that frame has progress 0 and
            // shows the from value.
            _start ??= now;

            // Example: with Slow (240 ms), a frame 120 ms after the start gives progress 0.5,
            // eased to 0.875; from 0 to 1 writes 0.875.
            double progress = (now - _start.Value).TotalMilliseconds / _overTime.TotalMilliseconds;
            // The final frame writes nothing. Finish removes the animated value, and the property
            // falls back to its base value, which FadeIn passes as the end value.
            if (progress >= 1)
            {
                Finish();
                return;
            }

            Show(_from + ((_to - _from) * EaseOut(progress)));
            Next();
        }

        private void Show(double value)
        {
            // Only one animation-priority value is kept at a time; the previous one is removed
            // before the next is set.
            _frame?.Dispose();
            _frame = _target.SetValue(_property, value, BindingPriority.Animation);
        }

        private void Finish()
        {
            if (_done.Task.IsCompleted)
            {
                return;
            }

            _frame?.Dispose();
            _frame = null;
            _registration.Unregister();
            _done.TrySetResult();
        }
    }

    /// <summary>Cubic ease-out of <paramref name="progress"/>, clamped to <c>[0, 1]</c>.</summary>
    public static double EaseOut(double progress)
    {
        // Out-of-range progress is clamped, so progress 1.3 gives 1 and -0.2 gives 0.
        double clamped = Math.Clamp(progress, 0d, 1d);
        return 1d - Math.Pow(1d - clamped, 3d);
    }

    /// <summary>Animates a single <see cref="AvaloniaProperty"/> directly on <paramref name="target"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="target"/> is <see langword="null"/>.</exception>
    public static Task Play(
        Visual target,
        StyledProperty<double> property,
        double from,
        double to,
        TimeSpan duration,
        CancellationToken cancellationToken = default)
        => Play(target, target, property, from, to, duration, cancellationToken);

    /// <summary>
    /// Animates a single <see cref="AvaloniaProperty"/> directly on
    /// <paramref name="target"/>, timed by <paramref name="host"/> — the visual whose
    /// top level supplies the frames.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="host"/> or <paramref name="target"/> is <see langword="null"/>.</exception>
    public static Task Play(
        Visual host,
        AvaloniaObject target,
        StyledProperty<double> property,
        double from,
        double to,
        TimeSpan duration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        return new Tween(host, target, property, from, to, duration, Clock ?? FrameClock.Instance)
            .Start(cancellationToken);
    }

    /// <summary>
    /// Fades <paramref name="control"/> in from zero opacity while settling its
    /// rise by <paramref name="offset"/> — a tool reveal, which must finish by
    /// leaving everything exactly where it found it.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="control"/> is <see langword="null"/>.</exception>
    public static Task FadeIn(Control control, double offset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(control);

        // The flag is inherited, so turning it off on an ancestor turns off fades for every
        // control beneath it.
        if (!GetIsEnabled(control))
        {
            return Task.CompletedTask;
        }

        // An existing TranslateTransform is reused. Any other render transform is replaced.
        if (control.RenderTransform is not TranslateTransform transform)
        {
            transform = new TranslateTransform();
            control.RenderTransform = transform;
        }

        // The end values are read before anything is written, so they are the values the control
        // returns to when the animated values are dropped.
        return Task.WhenAll(
            Play(control, Visual.OpacityProperty, 0, control.Opacity, Slow, cancellationToken),
            Play(control, transform, TranslateTransform.YProperty, offset, transform.Y, Slow, cancellationToken));
    }
}

/// <summary>
/// Serializes motion on one element: restarting cancels whatever run was in
/// flight and leases a fresh token for the next one.
/// </summary>
public sealed class MotionSlot
{
    private CancellationTokenSource? _running;
    private Task? _current;

    /// <summary>Whether the latest glide is still in flight.</summary>
    public bool IsRunning => _current is { IsCompleted: false };

    /// <summary>Records <paramref name="animation"/> as the latest glide on this slot.</summary>
    public void Track(Task animation) => _current = animation;

    /// <summary>Cancels whatever is in flight and leases a fresh token.</summary>
    public CancellationToken Restart()
    {
        // Cancelling the old token makes its tweens finish and drop their animated values before
        // the new run begins.
        _running?.Cancel();
        _running = new CancellationTokenSource();
        return _running.Token;
    }

    /// <summary>Cancels the current run without starting another.</summary>
    public void Stop()
    {
        _running?.Cancel();
        _running = null;
        // Clearing the task makes IsRunning false at once.
        _current = null;
    }
}
