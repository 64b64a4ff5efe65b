namespace Garrarix.Pdf.Designer.Views;

using System;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

/// <summary>
/// Corrects a toggle button whose displayed state has run ahead of the
/// state it stands for; a toggle commits its display when its own handling
/// of the press finishes, while a command that takes the effect further
/// along the route leaves the old state shown.
/// </summary>
internal static class ToggleSync
{
    /// <summary>
    /// Works the corrections out again once this press has finished, from
    /// whatever the state then is.
    /// </summary>
    public static void Resync(ToggleButton button, Func<bool> state)
    {
        ArgumentNullException.ThrowIfNull(button);
        ArgumentNullException.ThrowIfNull(state);
        // Background priority runs after the toggle's own press handling and the command have
        // finished. The state is read only then. SetCurrentValue leaves any binding on IsChecked
        // in place.
        Dispatcher.UIThread.Post(
            () => button.SetCurrentValue(ToggleButton.IsCheckedProperty, state()),
            DispatcherPriority.Background);
    }
}
