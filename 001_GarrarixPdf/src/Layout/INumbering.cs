namespace Garrarix.Pdf.Layout;

/// <summary>The counters of numbered headings and captions (fluent).</summary>
public interface INumbering
{
    /// <summary>Numbers the heading levels with one format a level, from level 1.</summary>
    INumbering Headings(params string[] formats);
    /// <summary>Sets the format and number style of one heading level.</summary>
    INumbering Level(int level, string format, NumberStyle style = NumberStyle.Arabic);
    /// <summary>Sets how the chapters of the appendix are numbered.</summary>
    INumbering Appendix(string format = "{1}", NumberStyle style = NumberStyle.UpperLetter);
    /// <summary>Sets the separator between the numbers of the levels.</summary>
    INumbering Separator(string separator);
    /// <summary>Numbers the captions of a kind, with their label, optionally per chapter.</summary>
    INumbering Caption(CaptionKind kind, string? label = null, bool perChapter = false, string separator = ": ");
    /// <summary>Sets whether the counters start again in every section.</summary>
    INumbering RestartPerSection(bool restart = true);
}
