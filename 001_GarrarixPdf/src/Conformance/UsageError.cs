namespace Garrarix.Pdf.Conformance;

/// <summary>A limit a validation run reached, for which it reports what it could not check.</summary>
internal enum UsageError
{
    /// <summary>The content streams were read again more often than the run allows.</summary>
    ContentBudgetExceeded
}
