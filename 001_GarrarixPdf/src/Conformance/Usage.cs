namespace Garrarix.Pdf.Conformance;

/// <summary>The messages a validation run reports for the limits it reached.</summary>
internal static class Usage
{
    /// <summary>The message of a limit.</summary>
    public static string Message(UsageError error) => error switch
    {
        UsageError.ContentBudgetExceeded =>
            "The content streams are drawn through forms and patterns so often that reading them again reached the validation's limit; content drawn past that point was not checked.",
        _ => error.ToString()
    };
}
