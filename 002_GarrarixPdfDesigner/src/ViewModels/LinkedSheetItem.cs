namespace Garrarix.Pdf.Designer.ViewModels;

using Garrarix.Pdf.Designer.Editing;

/// <summary>One linked sheet named in a template's <c>&lt;link&gt;</c>, in words a person reads.</summary>
public sealed record LinkedSheetItem(LinkedSheet Sheet)
{
    /// <summary>Where the sheet lives.</summary>
    public string Href => Sheet.Href;
    /// <summary>
    /// What linking does and what this editor still lacks: the sheet's styles apply to this
    /// template, but its rules are not read here.
    /// </summary>
    public string Description =>
        "The styles of " + Href + " apply to this template when the PDF is made. The Designer " +
        "does not read or change a linked sheet yet, so the settings and previews in this panel " +
        "do not include its rules. Open the file to change it.";
    /// <summary>The name of the control that shows the link in the source.</summary>
    public string ShowLinkName => "Show the link to " + Href + " in the source";
}
