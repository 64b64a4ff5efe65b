using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The sample data the template keeps in its data instruction: reading it when a template opens
/// or a step is undone, writing the pane's data back, and the pane's text.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The name the pane's text is read under: the loaded JSON file's, else <c>data.json</c>
    /// (the pane holds JSON, also for data that came from a CSV file).</summary>
    private string DataFileName() =>
        data?.Set.Name is { } name && !name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? name : "data.json";

    /// <summary>
    /// Reads the sample data the template keeps, if any, into the pane and the records. Returns
    /// what is wrong with it, or null.
    /// </summary>
    private string? LoadEmbeddedData()
    {
        string? json = editor?.EmbeddedData ?? TemplateEditor.ReadEmbeddedData(SourceText);
        loadingEmbeddedData = true;
        try
        {
            KeepDataInTemplate = json is not null;
            if (json is null)
            {
                return null;
            }

            SampleDataText = json;
            try
            {
                data = new DataFile(DataSet.Parse("data.json", System.Text.Encoding.UTF8.GetBytes(json)), null!, null);
                SampleDataProblem = string.Empty;
                return null;
            }
            catch (FormatException exception)
            {
                data = null;
                SampleDataProblem = exception.Message;
                return exception.Message;
            }
        }
        finally
        {
            loadingEmbeddedData = false;
        }
    }

    /// <summary>Says that the sample data the template keeps cannot be read; nothing when it can.</summary>
    private void ShowEmbeddedDataProblem(string? problem)
    {
        if (problem is not null)
        {
            Notify(ToastKind.Error, "The sample data in the template cannot be read: " + problem);
        }
    }

    /// <summary>
    /// Writes the pane's data into the template's data instruction while the template keeps its
    /// data; with keeping off, the instruction comes out.
    /// </summary>
    private void WriteEmbeddedData()
    {
        if (editor is null || loadingEmbeddedData)
        {
            return;
        }

        string json = KeepDataInTemplate ? SampleDataText : string.Empty;
        _ = EditAsync(() => editor.SetEmbeddedData(json));
    }

    /// <summary>After undo or redo, shows the sample data the template now keeps, when it changed.</summary>
    private async Task FollowEmbeddedDataAsync()
    {
        if (editor is null || document is null)
        {
            return;
        }

        string kept = editor.EmbeddedData ?? string.Empty;
        string shown = KeepDataInTemplate ? SampleDataText : string.Empty;
        if (string.Equals(kept, shown, StringComparison.Ordinal))
        {
            return;
        }

        data = null;
        string? problem = LoadEmbeddedData();
        if (kept.Length == 0)
        {
            SampleDataText = string.Empty;
        }

        ShowRecords(data is null ? -1 : 0);
        ShowEmbeddedDataProblem(problem);
        await RenderAsync(CancellationToken.None, keepPagesOnErrors: true).ConfigureAwait(true);
    }

    /// <summary>Shows the loaded data's text in the pane, unless the pane is where it came from; without
    /// loaded data, the data the template keeps (also when it cannot be read), else nothing.</summary>
    private void RefreshSampleDataText()
    {
        if (!applyingDataText)
        {
            SampleDataText = data?.Set.Text ?? TemplateEditor.ReadEmbeddedData(SourceText) ?? string.Empty;
        }
    }

    /// <summary>Shows the pages with the selected record or with the placeholders, and says which.</summary>
    private async void ShowSampleDataChangedAsync(bool value)
    {
        string suffix = await RenderAsync(CancellationToken.None, keepPagesOnErrors: true).ConfigureAwait(true);
        StatusText = (value ? "Showing the sample data" : "Showing the placeholders") + suffix;
    }

    /// <summary>Forgets the schema read from the last template, so the next one is read afresh and
    /// auto sync first only notes its fields.</summary>
    private void ForgetSchema()
    {
        schema = new DataSchema();
        schemaSource = null;
        schemaPaths = null!;
    }

    /// <summary>The schema node at a dotted path, such as <c>invoice.lines</c>, walking the named
    /// fields from <paramref name="root"/>; null when a step is missing.</summary>
    private static DataSchemaNode? FindByPath(DataSchemaNode root, string path)
    {
        DataSchemaNode? node = root;
        foreach (string step in path.Split('.'))
        {
            if (node is null || !node.Fields.TryGetValue(step, out node))
            {
                return null;
            }
        }

        return node;
    }

    /// <summary>Whether two field trees show the same: the same rows in the same order, down to the leaves.</summary>
    private static bool FieldTreeEquals(IReadOnlyList<FieldTreeNode> shown, IReadOnlyList<FieldTreeNode> fresh)
    {
        if (shown.Count != fresh.Count)
        {
            return false;
        }

        for (int i = 0; i < shown.Count; i++)
        {
            FieldTreeNode a = shown[i], b = fresh[i];
            if (a.Name != b.Name || a.Path != b.Path || a.Detail != b.Detail || a.Kind != b.Kind
                || a.CanInsert != b.CanInsert || !FieldTreeEquals(a.Children, b.Children))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds the fields the template names, as its schema holds them, under <paramref name="into"/>:
    /// groups with their fields, lists with the fields of their items. A field the sample data
    /// holds as well shows its sample value and leaves <paramref name="remaining"/>.
    /// </summary>
    private static void AppendSchemaFields(List<FieldTreeNode> into, DataSchemaNode node, string prefix, bool top,
        ref Dictionary<string, DataField> remaining)
    {
        foreach (var (name, child) in node.Fields)
        {
            string path = prefix.Length == 0 ? name : prefix + "." + name;
            string detail = remaining.Remove(path, out DataField? sample) && sample.Sample.Length > 0
                ? "Sample: " + sample.Sample
                : top ? "Named in the template" : "A field of " + prefix;
            var row = new FieldTreeNode(name, path, detail, child.Kind) { CanInsert = true };
            var children = new List<FieldTreeNode>();
            AppendSchemaFields(children, child.Item ?? child, path, false, ref remaining);
            foreach (FieldTreeNode inner in children)
            {
                row.Children.Add(inner);
            }

            into.Add(row);
        }
    }

    /// <summary>Adds a field the sample data holds and the template does not name yet.</summary>
    private static void AddSampleField(List<FieldTreeNode> into, string path, DataField field)
    {
        string detail = field.Sample.Length > 0 ? "Sample: " + field.Sample : "In the sample data";
        into.Add(new FieldTreeNode(path, path, detail, field.IsList ? DataFieldKind.List : DataFieldKind.Value) { CanInsert = true });
    }
}
