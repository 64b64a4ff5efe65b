/*
 * Requests a per-frame callback on a visual, which is passed a TimeSpan, and returns a bool.
 */
namespace Garrarix.Pdf.Designer.Views {
    using System;
    using Avalonia;

    public interface IMotionClock {
        bool RequestFrame(Visual host, Action<TimeSpan> onFrame);
    }
}
