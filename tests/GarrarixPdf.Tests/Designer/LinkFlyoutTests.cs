using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 11, links: the ribbon's link flyout, opened by the Link command, writes the address it is given
/// into the template and takes it off again.</summary>
public sealed class LinkFlyoutTests
{
    [AvaloniaFact]
    public async Task The_link_flyout_writes_the_typed_address_and_Remove_takes_it_off()
    {
        var model = DesignerHost.Create(new TestFiles());
        var window = new MainWindow { DataContext = model };
        window.Show();
        await model.NewTemplateCommand.ExecuteAsync(null);
        await model.InstalledFontsLoaded;
        var view = window.GetVisualDescendants().OfType<MainView>().Single();
        var flyout = (Flyout)view.FindControl<Button>("LinkButton")!.Flyout!;
        void Click(string name) => ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(view.FindControl<Button>(name)!)).Invoke();

        model.Select("text");
        model.ShowLinkCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(flyout.IsOpen);
        ((StackPanel)flyout.Content!).Children.OfType<TextBox>().Single().Text = "https://example.org";
        Click("ApplyLinkButton");
        await model.LastEdit;
        Dispatcher.UIThread.RunJobs();

        Assert.False(flyout.IsOpen);
        Assert.Contains("<link href=\"https://example.org\">Start here.</link>", model.Flow());

        model.ShowLinkCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Click("RemoveLinkButton");
        await model.LastEdit;

        Assert.DoesNotContain("<link", model.Flow());
    }
}
