/*
 * Restores the window's size, position and maximized state from the view model's layout when the
 * data context is set, and saves them with the session on close. Closing while the model reports
 * unsaved tabs is cancelled and an asynchronous confirmation starts. If the user accepts,
 * exitConfirmed lets the second Close pass through to Keep, while askingToExit stops repeated
 * close requests from stacking prompts. An OS shutdown skips the prompt.
 */
namespace Garrarix.Pdf.Designer.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

/// <summary>Window with state persistence and guarded exit.</summary>
public partial class MainWindow : Window
{
    private bool exitConfirmed;
    private bool askingToExit;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Restore();
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!exitConfirmed && e.CloseReason != WindowCloseReason.OSShutdown
            && DataContext is MainViewModel model && model.HasUnsavedTabs)
        {
            e.Cancel = true;
            if (!askingToExit)
            {
                // The task is discarded, but its errors other than out-of-memory are caught inside
                // and shown as a toast.
                _ = AskToExitAsync(model);
            }

            return;
        }

        Keep();
    }

    private async Task AskToExitAsync(MainViewModel model)
    {
        askingToExit = true;
        try
        {
            // Resuming on the captured context keeps Close and the flag updates on the UI thread.
            if (await model.ConfirmExitAsync().ConfigureAwait(true))
            {
                exitConfirmed = true;
                Close();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            model.Notify(ToastKind.Error, $"Cannot close the Designer: {exception.Message}");
        }
        finally
        {
            askingToExit = false;
        }
    }

    private void Restore()
    {
        if (DataContext is not MainViewModel model)
        {
            return;
        }

        WindowLayout layout = model.Layout;
        Width = layout.Width; Height = layout.Height;
        // The saved position is applied only when both coordinates exist and the window's top
        // strip would show on some screen; otherwise the default placement stays.
        if (layout is { X: { } x, Y: { } y } && IsOnAScreen(x, y, layout.Width))
        {
            WindowStartupLocation = WindowStartupLocation.Manual; Position = new(x, y);
        }

        if (layout.IsMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void Keep()
    {
        if (DataContext is not MainViewModel model)
        {
            return;
        }

        model.SaveSession();
        WindowLayout snapshot = View.CaptureLayout(); bool full = WindowState == WindowState.Maximized;
        // While maximized or minimized, the window's size and position aren't its normal bounds,
        // so the stored ones are kept. Closing maximized keeps a stored 1200×800 and sets
        // IsMaximized; closing minimized also keeps the previous IsMaximized.
        WindowLayout previous = model.Layout; bool regular = full || WindowState == WindowState.Minimized;
        model.SaveLayout(snapshot with
        {
            Width = regular ? previous.Width : Width, Height = regular ? previous.Height : Height,
            X = regular ? previous.X : Position.X, Y = regular ? previous.Y : Position.Y,
            IsMaximized = WindowState == WindowState.Minimized ? previous.IsMaximized : full
        });
    }

    private bool IsOnAScreen(int x, int y, double width)
    {
        IReadOnlyList<Avalonia.Platform.Screen>? screens = Screens?.All;
        if (screens is null || screens.Count == 0)
        {
            return true;
        }

        foreach (Avalonia.Platform.Screen screen in screens)
        {
            // The test area is a title-bar-sized strip in device pixels: width 800 at scaling 1.5
            // gives 1200×48, and at least 100 of its pixels, or its full width if narrower, must
            // overlap a working area.
            Avalonia.PixelRect wanted = new(x, y, Math.Max(1, (int)(width * screen.Scaling)),
                Math.Max(1, (int)(32 * screen.Scaling)));
            Avalonia.PixelRect visible = screen.WorkingArea.Intersect(wanted);
            if (visible.Width >= Math.Min(wanted.Width, 100) && visible.Height > 0)
            {
                return true;
            }
        }

        return false;
    }
}
