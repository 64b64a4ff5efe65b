using Garrarix.Pdf.Designer.ViewModels;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The steps the editing tests share: a new blank template, and the outline's elements by name.</summary>
internal static class EditingSteps
{
    /// <summary>The designer as App builds it, with a new blank A4 template open: one paragraph, "Start here.", in the flow.</summary>
    public static async Task<MainViewModel> NewBlankAsync(TestFiles? files = null)
    {
        var model = DesignerHost.Create(files ?? new TestFiles());
        await model.NewTemplateCommand.ExecuteAsync(null);
        // The installed fonts load beside the new template and lay its pages out again once they are in.
        await model.InstalledFontsLoaded;
        return model;
    }

    /// <summary>Selects the <paramref name="index"/>th element of the outline named <paramref name="name"/>, in document order.</summary>
    public static OutlineNode Select(this MainViewModel model, string name, int index = 0)
        => model.SelectedOutlineNode = Nodes(model.Outline).Where(n => n.Name == name).ElementAt(index);

    /// <summary>The part of the source from the flow on: what the editing changes.</summary>
    public static string Flow(this MainViewModel model)
        => model.SourceText[model.SourceText.IndexOf("<flow>", StringComparison.Ordinal)..];

    private static IEnumerable<OutlineNode> Nodes(IEnumerable<OutlineNode> nodes)
        => nodes.SelectMany(n => Nodes(n.Children).Prepend(n));
}
