namespace Garrarix.Pdf.Layout.Letters;

/// <summary>A letter standard file that can't be used; <see cref="Errors"/> names every problem, each with its path in the file.</summary>
public sealed class LetterStandardFormatException : FormatException
{
    /// <summary>Creates one from the problems found.</summary>
    public LetterStandardFormatException(IReadOnlyList<string> errors, Exception? innerException = null)
        : base("The letter standard file can't be used:" + Environment.NewLine + string.Join(Environment.NewLine, errors), innerException)
    {
        Errors = errors;
    }

    /// <summary>Every problem found, each with its path in the file.</summary>
    public IReadOnlyList<string> Errors { get; }
}
