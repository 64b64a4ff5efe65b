namespace Garrarix.Pdf.Layout;

/// <summary>The numbered steps of an instruction (fluent), each with an optional picture.</summary>
public interface ISteps
{
    /// <summary>Adds a step of plain text.</summary>
    ISteps Add(string text, Action<IContent>? picture = null);
    /// <summary>Adds a step of any content.</summary>
    ISteps Add(Action<IContent> content, Action<IContent>? picture = null);
}
