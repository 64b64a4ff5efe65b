using System.Globalization;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The document's own settings: its bookmarks (the <c>bookmarks</c> and <c>bookmarks-panel</c>
/// attributes of the root), whether its headings are numbered (a <c>numbering</c> in its styles),
/// and the attributes of a table of contents or a list.
/// </summary>
public sealed partial class TemplateEditor
{
    /// <summary>How deep the bookmarks go and whether viewers open their panel; null when the
    /// template has no root element to hold them.</summary>
    public BookmarkSettings? Bookmarks()
    {
        if (Document.Root is not { } root)
        {
            return null;
        }

        int depth = int.TryParse(root.GetAttribute("bookmarks"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int read)
            ? Math.Clamp(read, 0, MaxHeadingLevel)
            : MaxHeadingLevel;
        bool open = string.Equals(root.GetAttribute("bookmarks-panel")?.Trim(), "true", StringComparison.Ordinal);
        return new BookmarkSettings(depth, open);
    }

    /// <summary>Writes the bookmark settings on the root as one edit; the panel flag is written only while it is on.</summary>
    public EditResult? SetBookmarks(BookmarkSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (Document.Root is not { } root)
        {
            return null;
        }

        return SetAttributes(PositionOf(root), "Set the bookmarks",
        [
            new("bookmarks", Math.Clamp(settings.Depth, 0, MaxHeadingLevel).ToString(CultureInfo.InvariantCulture)),
            new("bookmarks-panel", settings.OpenPanel ? "true" : string.Empty),
        ]);
    }

    /// <summary>Whether the headings are numbered: the styles hold a <c>numbering</c>.</summary>
    public bool NumbersHeadings => NumberingElement() is not null;

    /// <summary>Numbers the headings (a <c>numbering</c> with one level a heading level goes into
    /// the styles, which are made when missing) or stops numbering them (the numbering goes).</summary>
    public EditResult? SetHeadingNumbering(bool on)
    {
        if (Document.Root is not { } root || NumbersHeadings == on)
        {
            return null;
        }

        if (!on)
        {
            AxtElement numbering = NumberingElement()!;
            return Apply("Stop numbering the headings", PositionOf(numbering), () =>
            {
                numbering.Remove();
                return root;
            });
        }

        return Apply("Number the headings", null, () =>
        {
            AxtElement? styles = root.Elements("styles").FirstOrDefault();
            if (styles is null)
            {
                styles = AxtElement.Parse("<styles/>", Limits);
                if (root.Elements().FirstOrDefault() is { } first)
                {
                    first.AddBeforeSelf(styles);
                }
                else
                {
                    root.AppendChild(styles);
                }
            }

            var created = AxtElement.Parse(
                "<numbering><level n=\"1\" format=\"{1}\"/><level n=\"2\" format=\"{1}.{2}\"/><level n=\"3\" format=\"{1}.{2}.{3}\"/></numbering>",
                Limits);
            styles.AppendChild(created);
            return created;
        });
    }

    /// <summary>Sets the attributes of a table of contents or a list as one edit, under the label given.</summary>
    public EditResult? SetOptions(SourcePosition position, string label, IReadOnlyList<KeyValuePair<string, string?>> attributes) =>
        SetAttributes(position, label, attributes);

    private AxtElement? NumberingElement() =>
        Document.Root?.Elements("styles").SelectMany(styles => styles.Elements("numbering")).FirstOrDefault();
}
