using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Selections of several elements: an element inside another selected one goes with it.</summary>
public sealed partial class TemplateEditor
{
    /// <summary>Whether <paramref name="element"/> stands somewhere inside <paramref name="container"/>.</summary>
    private static bool BelongsTo(AxtElement element, AxtElement container)
    {
        for (AxtNode? node = element.Parent; node is not null; node = node.Parent)
        {
            if (ReferenceEquals(node, container))
            {
                return true;
            }
        }

        return false;
    }
}
