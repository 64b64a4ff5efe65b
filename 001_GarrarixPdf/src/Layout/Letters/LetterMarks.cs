namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The marks printed on the edge of a letter.</summary>
[Flags]
public enum LetterMarks
{
    /// <summary>None.</summary>
    None = 0,
    /// <summary>Fold.</summary>
    Fold = 1,
    /// <summary>Punch.</summary>
    Punch = 2,
    /// <summary>Standard.</summary>
    Standard = Fold | Punch,
    /// <summary>All.</summary>
    All = Fold | Punch,
}
