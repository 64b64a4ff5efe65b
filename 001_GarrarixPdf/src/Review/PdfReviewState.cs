namespace Garrarix.Pdf.Review;

/// <summary>
/// The review state of a comment. The order follows the state names the comments are written with.
/// </summary>
public enum PdfReviewState
{
    None,

    Accepted,

    Rejected,

    Cancelled,

    Completed
}
