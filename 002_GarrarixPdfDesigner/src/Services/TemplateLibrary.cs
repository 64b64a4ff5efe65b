using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>What a new-file dialog shows a choice as.</summary>
public enum TemplateChoiceKind
{
    /// <summary>Generated from a page size.</summary>
    Blank,

    /// <summary>A base with its style.</summary>
    Starter,

    /// <summary>Documented base, records, data and style.</summary>
    Sample,
}

/// <summary>One entry in a new-file dialog's list.</summary>
/// <param name="Id">Names the entry for other callers: the library's Starters and Samples take their file name from it.</param>
/// <param name="Title">What the list shows.</param>
/// <param name="Description">The list's second line.</param>
/// <param name="Kind">How the entry turns into a template.</param>
/// <param name="IsLandscape">The entry's orientation, which a dialog can also ask for.</param>
public sealed record TemplateChoice(string Id, string Title, string Description, TemplateChoiceKind Kind,
    bool IsLandscape = false);

/// <summary>The document a file opens as, and the documents its base extends or embeds.</summary>
/// <param name="FileName">Gives the unsaved file its name.</param>
/// <param name="Source">The template's bytes.</param>
public sealed record NewTemplate(string FileName, byte[] Source)
{
    /// <summary>The data companion's bytes and name, when the entry has one.</summary>
    public OpenedFile? Data { get; init; }

    /// <summary>What <c>extends</c> and <c>src</c> name a companion by: its base's id.</summary>
    public IReadOnlyDictionary<string, string> Companions { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// Produces the templates a new file starts as.
/// </summary>
public static class TemplateLibrary
{
    /// <summary>The folder prefix every embedded starter resource shares.</summary>
    private const string StarterFolder = "Starters/";

    /// <summary>The folder prefix every embedded sample resource shares.</summary>
    private const string SampleFolder = "Samples/";

    /// <summary>Turns the selected entry into a template.</summary>
    /// <param name="choice">A dialog's entry.</param>
    /// <returns>The template; embedded text is read as written, so its bytes are the file's.</returns>
    public static NewTemplate Create(TemplateChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);

        return choice.Kind switch
        {
            TemplateChoiceKind.Blank => Blank(choice),
            TemplateChoiceKind.Starter => FromFolder(StarterFolder, choice.Id, choice.Id + ".axt",
                companions: false),

            // A sample may extend or embed another sample, so its companions come along; a starter's do not.
            TemplateChoiceKind.Sample => FromFolder(SampleFolder, choice.Id, choice.Id + ".axt", companions: true),

            _ => throw new ArgumentException("Unknown template kind.", nameof(choice)),
        };
    }

    /// <summary>Finds an entry by id across all three lists.</summary>
    /// <param name="id">The id.</param>
    /// <returns>The entry, or <see langword="null"/> when there is none.</returns>
    public static TemplateChoice? Find(string id) =>
        Blanks.Concat(Starters).Concat(Samples).FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));

    /// <summary>Writes a blank template of the given page size.</summary>
    /// <param name="size">The page size's name.</param>
    /// <returns>The source text: two spaces per level.</returns>
    public static string BlankSource(string size)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(size);

        return string.Create(CultureInfo.InvariantCulture, $"""
            <?xml version="1.0" encoding="utf-8"?>
            <document xmlns="urn:garrarix:pdf:template:1" lang="en" title="Untitled">
              <styles>
                <base size="11" line-height="1.35"/>
              </styles>

              <master size="{size}" margin="20mm"/>

              <flow>
                <text>Start here.</text>
              </flow>
            </document>

            """);
    }

    /// <summary>Builds a blank's one-element template.</summary>
    /// <param name="choice">Names the size and orientation.</param>
    /// <returns>The template; its file carries no data.</returns>
    private static NewTemplate Blank(TemplateChoice choice)
    {
        var size = choice.Id switch
        {
            "blank-a4" => "A4",
            "blank-a4-landscape" => "A4 landscape",
            "blank-letter" => "Letter",
            _ => throw new ArgumentException("Unknown blank template " + choice.Id + ".", nameof(choice)),
        };

        return new NewTemplate("Untitled.axt", Encoding.UTF8.GetBytes(BlankSource(size).ReplaceLineEndings("\n")));
    }

    /// <summary>Reads a starter or sample from the library's embedded resources.</summary>
    /// <param name="folder">The folder prefix, including its trailing separator and case.</param>
    /// <param name="id">Both the embedded text's and the companion's base name.</param>
    /// <param name="fileName">The name the open tab shows.</param>
    /// <param name="companions">Whether to bring every other template of the folder along, for a sample's <c>extends</c> and <c>src</c>.</param>
    /// <returns>The template.</returns>
    private static NewTemplate FromFolder(string folder, string id, string fileName, bool companions)
    {
        var text = Read(folder + id + ".axt") ??
            throw new ArgumentException("Unknown template " + id + ".", nameof(id));

        var data = Read(folder + id + ".json");
        var others = new Dictionary<string, string>(StringComparer.Ordinal);

        if (companions)
        {
            foreach (var resource in typeof(TemplateLibrary).Assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith(folder, StringComparison.Ordinal) ||
                    !resource.EndsWith(".axt", StringComparison.Ordinal))
                {
                    continue;
                }

                var name = resource[folder.Length..^".axt".Length];
                if (name == id)
                {
                    continue;
                }

                var bytes = Read(resource);
                if (bytes is not null)
                {
                    others[name] = TemplatePreview.Decode(bytes);
                }
            }
        }

        return new NewTemplate(fileName, text)
        {
            Data = data is null ? null : new OpenedFile(id + ".json", data),
            Companions = others,
        };
    }

    /// <summary>Reads one embedded resource, without converting its line endings.</summary>
    /// <param name="resource">The full resource name.</param>
    /// <returns>Its bytes, or <see langword="null"/> when there is none of that name.</returns>
    private static byte[]? Read(string resource)
    {
        using var stream = typeof(TemplateLibrary).Assembly.GetManifestResourceStream(resource);

        if (stream is null)
        {
            return null;
        }

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>The three size-and-orientation choices.</summary>
    public static IReadOnlyList<TemplateChoice> Blanks { get; } =
    [
        new TemplateChoice("blank-a4", "Blank A4", "210 × 297 mm", TemplateChoiceKind.Blank),
        new TemplateChoice("blank-a4-landscape", "Blank A4 landscape", "297 × 210 mm", TemplateChoiceKind.Blank,
            IsLandscape: true),
        new TemplateChoice("blank-letter", "Blank US Letter", "8.5 × 11 in", TemplateChoiceKind.Blank),
    ];

    /// <summary>The bases that do not depend on a file to exist.</summary>
    public static IReadOnlyList<TemplateChoice> Starters { get; } =
    [
        new TemplateChoice("letter", "Letter", "Sender, recipient and text", TemplateChoiceKind.Starter),
        new TemplateChoice("invoice", "Invoice", "Line items and totals", TemplateChoiceKind.Starter),
        new TemplateChoice("label-sheet", "Label sheet", "Address labels on A4", TemplateChoiceKind.Starter),
        new TemplateChoice("report", "Report", "Figures, a table and notes", TemplateChoiceKind.Starter),
    ];

    /// <summary>The documented bases whose <c>extends</c> and <c>src</c> name companions.</summary>
    public static IReadOnlyList<TemplateChoice> Samples { get; } =
    [
        new TemplateChoice("letter-din5008", "DIN 5008 letter", "A German business letter for a window envelope",
            TemplateChoiceKind.Sample),
        new TemplateChoice("letter-us", "US letter", "A business letter for a #10 window envelope",
            TemplateChoiceKind.Sample),
        new TemplateChoice("letter-swiss", "Swiss letter", "A letter after SN 010130", TemplateChoiceKind.Sample),
        new TemplateChoice("serial-letter", "Serial letter", "One letter per record", TemplateChoiceKind.Sample),
        new TemplateChoice("receipt", "Receipt", "A cash receipt on A5 landscape", TemplateChoiceKind.Sample,
            IsLandscape: true),
        new TemplateChoice("data-sheet", "Data sheet", "A product data sheet", TemplateChoiceKind.Sample),
        new TemplateChoice("technical-manual", "Technical manual", "Chapters, a table of contents and an index",
            TemplateChoiceKind.Sample),
        new TemplateChoice("resume", "Résumé", "A two-column résumé", TemplateChoiceKind.Sample),
        new TemplateChoice("financial-statement", "Financial statement", "Balance sheet and income statement",
            TemplateChoiceKind.Sample),
    ];
}
