using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Putting a positioned block back in line with the text.</summary>
public sealed partial class TemplateEditor
{
    /// <summary>
    /// Takes the wrapper off a block when it is one of <paramref name="names"/> (a float or a
    /// place), so the content stands in the flow again; a letter standard it carried goes too.
    /// Returns what stands in the wrapper's place.
    /// </summary>
    private AxtNode Remove(AxtElement wrapper, params string[] names)
    {
        if (!names.Contains(wrapper.LocalName))
        {
            throw new InvalidOperationException("Only a " + string.Join(" or a ", names) + " can be taken off here.");
        }

        AxtElement? content = UnwrapNow(wrapper);
        content?.RemoveAttribute("standard");
        return (AxtNode?)content ?? wrapper;
    }

    /// <summary>
    /// Puts a block that stands fixed by its letter standard, with no <paramref name="name"/>
    /// around it, back in line: the standard comes off. Returns the block.
    /// </summary>
    private static AxtNode Unwrap(AxtElement content, string name)
    {
        if (content.Parent is AxtElement parent && parent.LocalName == name)
        {
            throw new InvalidOperationException("The block stands in a " + name + "; take that off instead.");
        }

        content.RemoveAttribute("standard");
        return content;
    }
}
