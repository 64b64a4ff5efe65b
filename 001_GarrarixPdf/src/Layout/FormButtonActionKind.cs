namespace Garrarix.Pdf.Layout;

/// <summary>What a form button does.</summary>
public enum FormButtonActionKind
{
    /// <summary>Submit.</summary>
    Submit,
    /// <summary>Reset.</summary>
    Reset,
    /// <summary>Open.</summary>
    Open,
}
