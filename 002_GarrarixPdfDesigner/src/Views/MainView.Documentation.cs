using Avalonia.Controls;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView
{
    /// <summary>Opens the designer's documentation in the web browser, through the platform's launcher.</summary>
    private void OpenDocumentation()
    {
        if (TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
        {
            _ = launcher.LaunchUriAsync(MainViewModel.DocumentationUri);
        }
    }
}
