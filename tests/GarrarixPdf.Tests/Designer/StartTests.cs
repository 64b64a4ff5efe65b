using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 1: the start — the main window opens on the start page.</summary>
public sealed class StartTests
{
    [AvaloniaFact]
    public void MainWindow_OpensOnTheStartPage_WithItsCards()
    {
        var window = new MainWindow { DataContext = DesignerHost.Create(new TestFiles()) };
        window.Show();

        var start = window.GetVisualDescendants().OfType<StartPage>().Single(page => page.IsVisible);
        Assert.NotEmpty(start.FindControl<ItemsControl>("StarterList")!.Items);
        Assert.NotEmpty(start.FindControl<ItemsControl>("SampleList")!.Items);
        Assert.True(start.FindControl<Button>("StartOpenButton")!.IsVisible);
        Assert.True(start.FindControl<Control>("NoRecentFiles")!.IsVisible);
        Assert.True(start.FindControl<Control>("FontsCard")!.IsVisible);
        Assert.Contains("Load a licence file", start.FindControl<TextBlock>("LicenseSummary")!.Text);
    }
}
