using Avalonia.Controls;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The body of the "About" dialog, hosted in a <see cref="Avalonia.Controls.Window"/>.
/// </summary>
public sealed partial class AboutView : UserControl
{
    public AboutView()
    {
        // Loads the XAML and sets AboutOkButton, so OkButton is null before this call.
        InitializeComponent();
    }

    /// <summary>The OK button, exposed to the hosting window.</summary>
    public Button OkButton => AboutOkButton;
}
