using System.Linq;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A reusable piece of markup on the palette: the sender block, the addressee block, an
/// invoice's totals.
/// </summary>
/// <param name="Id">
/// The block's identity, stable across launches: the shipped blocks take their file
/// name, yours take the identity handed to the save dialog.
/// </param>
/// <param name="Title">The name shown on the palette.</param>
/// <param name="Description">What the block is for, one line.</param>
/// <param name="Markup">
/// The markup the block carries: one or more <c>&lt;tp:*&gt;</c> elements, inserted
/// whole.
/// </param>
public sealed record BuildingBlock(string Id, string Title, string Description, IReadOnlyList<string> Markup)
{
    /// <summary>
    /// Which part of the page the block belongs in.
    /// </summary>
    public BlockTarget Target
    {
        get;
        init;
    }

    /// <summary>Whether this is yours, to be removed, rather than shipped with the app.</summary>
    public bool IsUserBlock
    {
        get;
        init;
    }
}

/// <summary>
/// A building block that is yours: markup saved to your settings, removed by marking and
/// removing it.
/// </summary>
/// <param name="Id">The block's identity, handed to the save dialog and kept when you edit it.</param>
/// <param name="Title">The name shown on the palette.</param>
/// <param name="Markup">
/// The markup the block carries: one or more <c>&lt;tp:*&gt;</c> elements, inserted
/// whole.
/// </param>
public sealed record UserBlock(string Id, string Title, IReadOnlyList<string> Markup);

/// <summary>
/// The building blocks: the ones the app ships, embedded as markup files, and yours, saved
/// to your settings as title and markup.
/// </summary>
public static class BuildingBlocks
{
    /// <summary>The settings key yours are kept under, in the designer's own settings file.</summary>
    public const string UserBlocksKey = "user-blocks";

    /// <summary>
    /// The ids of the blocks the app ships, in the order they show, each a markup file in
    /// the app's resources.
    /// </summary>
    public static IReadOnlyList<string> BuiltInIds
    {
        get;
    } = [
        "heading-paragraph", "two-columns", "address-window", "letterhead", "item-table",
        "signature-line", "page-footer", "image-caption", "page-number", "date",
        "document-title", "logo", "running-heading", "header-line"
    ];

    /// <summary>
    /// The shipped blocks are read from the resources once, on the first read of BuiltIn. A file
    /// that is missing or does not parse throws at that point, and Lazy hands the same exception
    /// back on every later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BuildingBlock>> Shipped = new(() =>
    [
        .. BuiltInIds.Select(LoadBuiltIn)
    ]);

    /// <summary>The blocks the app ships.</summary>
    public static IReadOnlyList<BuildingBlock> BuiltIn => Shipped.Value;

    /// <summary>
    /// Reads a building block file: its title and description, where it belongs, and its
    /// markup.
    /// </summary>
    /// <param name="id">The block's identity.</param>
    /// <param name="text">The file's content.</param>
    /// <returns>The block.</returns>
    /// <exception cref="AxtException">The markup cannot be read.</exception>
    /// <exception cref="FormatException">The markup reads, but is no building block.</exception>
    public static BuildingBlock Parse(string id, string text)
    {
        var root = AxtDocument.Parse(text, new TemplateLimits()).Root;
        // A file with no root, or with a root other than <block>, is rejected.
        if (root is null || root.LocalName != "block")
        {
            throw new FormatException("A building block file has a <block> root.");
        }
        // Each child element of <block> becomes one markup string on the block.
        var markup = root.Elements().Select(TemplateEditor.MarkupOf).ToList();
        if (markup.Count == 0)
        {
            throw new FormatException("The building block " + id + " is empty.");
        }
        // A missing title falls back to the id and a missing description to empty. A target that
        // is missing or not recognised places the block in Content.
        return new BuildingBlock(id, root.GetAttribute("title") ?? id,
                root.GetAttribute("description") ?? string.Empty,
                markup)
            { Target = root.GetAttribute("target") switch
            {
                "master" => BlockTarget.Master,
                "header" => BlockTarget.Header,
                "footer" => BlockTarget.Footer,
                _ => BlockTarget.Content
            } };
    }

    private static BuildingBlock LoadBuiltIn(string id)
    {
        // The resource name is "Blocks/" + id + ".axt", so each entry in BuiltInIds must match an
        // embedded file of that name.
        using var stream = typeof(BuildingBlocks).Assembly
                               .GetManifestResourceStream("Blocks/" + id + ".axt")
                           ?? throw new InvalidOperationException(
                               "The building block " + id + " is missing from the app.");
        using var reader = new StreamReader(stream);
        return Parse(id, reader.ReadToEnd());
    }

    /// <summary>
    /// The ones you saved. A block without an identity, a title or markup is dropped
    /// rather than shown.
    /// </summary>
    public static IReadOnlyList<BuildingBlock> LoadUserBlocks(ISettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        string? text;
        // A store that cannot be read yields no blocks of yours, so the palette still opens. Only
        // these three exception types are caught; any other one propagates.
        try
        {
            text = store.GetValue(UserBlocksKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "Cannot read the building blocks: {0}",
                ex.Message);
            return [];
        }
        // A null or empty value means nothing has been saved yet. This also matches the null that
        // SaveUserBlocks writes for an empty list.
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }
        try
        {
            // A JSON literal null deserializes to null, which is treated as an empty list.
            var blocks = System.Text.Json.JsonSerializer.Deserialize(
                             text, DesignerJsonContext.Default.ListUserBlock)
                         ?? [];
            List<BuildingBlock> shown = [];
            // The description is not stored, so every block of yours gets the same fixed text.
            shown.AddRange(blocks.Where(b => b is { Id.Length: > 0, Title.Length: > 0, Markup: not null }
                                             && b.Markup.Count > 0)
                .Select(b => new BuildingBlock(b.Id, b.Title, "Your building block", b.Markup)
                    { IsUserBlock = true }));
            return [.. shown];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    /// <summary>Saves them.</summary>
    public static void SaveUserBlocks(ISettingsStore store, IEnumerable<BuildingBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(blocks);
        // Only blocks with IsUserBlock set are kept, so the whole palette can be passed in and the
        // shipped blocks are never written.
        List<UserBlock> saved =
        [
            .. blocks.Where(b => b.IsUserBlock).Select(b => new UserBlock(b.Id, b.Title, b.Markup))
        ];
        try
        {
            // When no blocks of yours are left, null is written instead of an empty JSON array.
            store.SetValue(UserBlocksKey, saved.Count == 0
                ? null
                : System.Text.Json.JsonSerializer.Serialize(
                    saved, DesignerJsonContext.Default.ListUserBlock));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException)
        {
            // A failed save is only logged, and the caller cannot tell it from a successful one.
            System.Diagnostics.Trace.TraceWarning(
                "Cannot save the building blocks: {0}",
                ex.Message);
        }
    }
}
