namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Joins a problem found beside an edit to the edit's result, so the status tells both.
/// </summary>
public static class EditResultProblems
{
    /// <summary>
    /// <paramref name="result"/> with <paramref name="problem"/> after its label; unchanged when
    /// there is no problem, and <c>null</c> when there was no edit.
    /// </summary>
    public static EditResult? WithProblem(this EditResult? result, string? problem) =>
        result is null || problem is null ? result : result with { Label = result.Label + ". " + problem };
}
