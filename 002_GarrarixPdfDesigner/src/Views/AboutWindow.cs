using Avalonia.Controls;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>The "About" dialog on the desktop: a window around the <see cref="AboutView"/>, closed by its OK button
/// or when the view model asks to close.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        var view = new AboutView();
        Title = "About " + MainViewModel.Title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Padding = new Avalonia.Thickness(24);
        Content = view;
        view.OkButton.Click += (_, _) => Close();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is AboutViewModel about)
            {
                about.CloseRequested += (_, _) => Close();
            }
        };
        Closed += (_, _) => (DataContext as AboutViewModel)?.Close();
    }
}
