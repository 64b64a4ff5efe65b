using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The steps the designer tests share: a new template, the outline's elements, the main window shown, and a click.</summary>
internal static class EditingSteps
{
    /// <summary>The designer as App builds it, once the installed fonts are in, with a new template open: the
    /// starter or sample of that id, or a blank A4 page with one paragraph, "Start here.", in its flow.</summary>
    public static async Task<MainViewModel> NewAsync(TestFiles? files = null, string? starter = null)
    {
        var model = DesignerHost.Create(files ?? new TestFiles());
        await model.InstalledFontsLoaded;
        await model.NewTemplateCommand.ExecuteAsync(starter is null ? null : TemplateLibrary.Find(starter));
        return model;
    }

    /// <summary>Selects the <paramref name="index"/>th element of the outline named <paramref name="name"/>, in document order.</summary>
    public static OutlineNode Select(this MainViewModel model, string name, int index = 0)
        => model.SelectedOutlineNode = Nodes(model.Outline).Where(n => n.Name == name).ElementAt(index);

    /// <summary>The part of the source from the flow on: what the editing changes.</summary>
    public static string Flow(this MainViewModel model)
        => model.SourceText[model.SourceText.IndexOf("<flow>", StringComparison.Ordinal)..];

    /// <summary>Every node of the outline, each before its children.</summary>
    public static IEnumerable<OutlineNode> Nodes(IEnumerable<OutlineNode> nodes)
        => nodes.SelectMany(n => Nodes(n.Children).Prepend(n));

    /// <summary>The main window over <paramref name="model"/>, shown, and the main view in it.</summary>
    public static (MainWindow Window, MainView View) Show(MainViewModel model)
    {
        var window = new MainWindow { DataContext = model };
        window.Show();
        return (window, window.GetVisualDescendants().OfType<MainView>().Single());
    }

    /// <summary>Clicks <paramref name="control"/> through its automation peer, as a user's click invokes it.</summary>
    public static void Click(Control control) => ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(control)).Invoke();
}
