/*
 * Holds each dictionary key the review code needs as a static readonly PdfName, created once
 * through PdfName.Of when the class is first used. Callers read the shared field instead of
 * building a name at every lookup. A field's identifier matches its key text exactly, so the field
 * for a key is found by its spelling alone.
 */
using Garrarix.Pdf.Objects;
namespace Garrarix.Pdf.Review;

/// <summary>
/// The <see cref="PdfName" /> keys shared by the review layer.
/// </summary>
internal static class ReviewNames
{
  public static readonly PdfName AP =
    PdfName.Of( "AP" );

  public static readonly PdfName BS =
    PdfName.Of( "BS" );

  public static readonly PdfName C =
    PdfName.Of( "C" );

  public static readonly PdfName CA =
    PdfName.Of( "CA" );

  public static readonly PdfName DA =
    PdfName.Of( "DA" );

  public static readonly PdfName DS =
    PdfName.Of( "DS" );

  public static readonly PdfName FS =
    PdfName.Of( "FS" );

  public static readonly PdfName Group =
    PdfName.Of( "Group" );

  public static readonly PdfName IC =
    PdfName.Of( "IC" );

  public static readonly PdfName InkList =
    PdfName.Of( "InkList" );

  public static readonly PdfName IRT =
    PdfName.Of( "IRT" );

  public static readonly PdfName IT =
    PdfName.Of( "IT" );

  public static readonly PdfName L =
    PdfName.Of( "L" );

  public static readonly PdfName LE =
    PdfName.Of( "LE" );

  public static readonly PdfName Name =
    PdfName.Of( "Name" );

  public static readonly PdfName P =
    PdfName.Of( "P" );

  public static readonly PdfName Popup =
    PdfName.Of( "Popup" );

  public static readonly PdfName QuadPoints =
    PdfName.Of( "QuadPoints" );

  public static readonly PdfName R =
    PdfName.Of( "R" );

  public static readonly PdfName RD =
    PdfName.Of( "RD" );

  /// <summary>
  /// RC is the key that RichText's summary names for the state-change remark that class parses and
  /// flattens.
  /// </summary>
  public static readonly PdfName RC =
    PdfName.Of( "RC" );

  public static readonly PdfName RT =
    PdfName.Of( "RT" );

  /// <summary>
  /// State and StateModel are the two keys that PdfReviewStateChange's summary names for the state
  /// an annotation records.
  /// </summary>
  public static readonly PdfName State =
    PdfName.Of( "State" );

  public static readonly PdfName StateModel =
    PdfName.Of( "StateModel" );

  public static readonly PdfName Subj =
    PdfName.Of( "Subj" );

  public static readonly PdfName Vertices =
    PdfName.Of( "Vertices" );

  public static readonly PdfName W =
    PdfName.Of( "W" );
}
