namespace Garrarix.Pdf.Review;

/// <summary>
/// The standard rubber stamps. The order follows the stamp names the comments are written with.
/// </summary>
public enum PdfStampKind
{
    Approved,

    Experimental,

    NotApproved,

    AsIs,

    Expired,

    NotForPublicRelease,

    Confidential,

    Final,

    Sold,

    Departmental,

    ForComment,

    TopSecret,

    Draft,

    ForPublicRelease
}
