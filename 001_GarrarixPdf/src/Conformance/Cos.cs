/*
 * Gives conformance checks one place to read loosely typed COS values and to name the dictionary
 * keys and values they look for. Text and Number first resolve an indirect reference and then
 * pattern-match the result, so a null input or a value of the wrong type yields null. Number
 * widens an integer to double, so 3 and 3.0 both read as 3.0. IdOf does not resolve: it answers
 * only when the value itself is a PdfReference, so a direct dictionary yields null. The static
 * fields each hold one PdfName, built once during type initialization, for checks to use as lookup
 * keys or to compare against.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Small helpers for inspecting thin-internal COS values during conformance work.
/// Names compare as <see cref="PdfName"/> (interned), so filter keys use those rather than their text
/// spellings.
/// </summary>
internal static class Cos
{
    /// <summary>
    /// The text of a name value, or <see langword="null"/> when <paramref name="value"/> is not,
    /// after indirect-reference resolution, a <see cref="PdfName"/>.
    /// </summary>
    public static string? Text(PdfObject? value) =>
        value?.Resolve() is PdfName name ? name.ToString() : null;

    /// <summary>
    /// The numeric value of an integer or a real, or <see langword="null"/> when
    /// <paramref name="value"/> is not, after indirect-reference resolution, a number.
    /// </summary>
    public static double? Number(PdfObject? value) => value?.Resolve() switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    /// <summary>
    /// The referenced object's id when <paramref name="value"/> is an indirect reference; otherwise
    /// <see langword="null"/>. Identity — not content — is the comparison every conformance check
    /// needs (a dictionary reachable through two parents is one dictionary, not two).
    /// </summary>
    public static PdfObjectId? IdOf(PdfObject? value) =>
        value is PdfReference reference ? reference.Id : null;

    /// <summary>
    /// Every field here is a static readonly PdfName from PdfName.Of, and their order carries no
    /// meaning. A field's name equals its text except CaLower, AnnotF, GtsPdfa1, GtsPdfx and
    /// GtsPdfxVersion, so reach those through the field rather than guessing the spelling.
    /// </summary>
    public static readonly PdfName A = PdfName.Of("A");
    public static readonly PdfName AA = PdfName.Of("AA");
    public static readonly PdfName AcroForm = PdfName.Of("AcroForm");
    public static readonly PdfName ActualText = PdfName.Of("ActualText");
    /// <summary>
    /// AF lists the files associated with an object, while AFRelationship sits in a file
    /// specification and states how that file relates to the object.
    /// </summary>
    public static readonly PdfName AF = PdfName.Of("AF");
    public static readonly PdfName AFRelationship = PdfName.Of("AFRelationship");
    public static readonly PdfName Alt = PdfName.Of("Alt");
    public static readonly PdfName AlternatePresentations = PdfName.Of("AlternatePresentations");
    public static readonly PdfName Alternates = PdfName.Of("Alternates");
    public static readonly PdfName Annots = PdfName.Of("Annots");
    /// <summary>
    /// AP holds an annotation's appearance streams, and AS picks which entry of a state-keyed
    /// subdictionary applies.
    /// </summary>
    public static readonly PdfName AP = PdfName.Of("AP");
    public static readonly PdfName AS = PdfName.Of("AS");
    public static readonly PdfName Ascent = PdfName.Of("Ascent");
    public static readonly PdfName BaseEncoding = PdfName.Of("BaseEncoding");
    public static readonly PdfName BaseFont = PdfName.Of("BaseFont");
    /// <summary>
    /// BM, CA and ca are graphics-state keys for blend mode and for stroking and non-stroking
    /// constant alpha.
    /// </summary>
    public static readonly PdfName BM = PdfName.Of("BM");
    public static readonly PdfName C = PdfName.Of("C");
    public static readonly PdfName CA = PdfName.Of("CA");
    /// <summary>
    /// PDF names are case-sensitive, so "ca" is a different key from "CA" and must not be folded
    /// into it.
    /// </summary>
    public static readonly PdfName CaLower = PdfName.Of("ca");
    public static readonly PdfName CapHeight = PdfName.Of("CapHeight");
    public static readonly PdfName CharProcs = PdfName.Of("CharProcs");
    public static readonly PdfName CharSet = PdfName.Of("CharSet");
    public static readonly PdfName CIDFontType0 = PdfName.Of("CIDFontType0");
    public static readonly PdfName CIDFontType0C = PdfName.Of("CIDFontType0C");
    public static readonly PdfName CIDFontType2 = PdfName.Of("CIDFontType2");
    public static readonly PdfName CIDSet = PdfName.Of("CIDSet");
    public static readonly PdfName CIDSystemInfo = PdfName.Of("CIDSystemInfo");
    /// <summary>
    /// CIDToGIDMap holds either a stream or the name Identity, which is why Identity appears below.
    /// </summary>
    public static readonly PdfName CIDToGIDMap = PdfName.Of("CIDToGIDMap");
    public static readonly PdfName CMap = PdfName.Of("CMap");
    public static readonly PdfName CMapName = PdfName.Of("CMapName");
    public static readonly PdfName Colorants = PdfName.Of("Colorants");
    public static readonly PdfName ColorSpace = PdfName.Of("ColorSpace");
    public static readonly PdfName Configs = PdfName.Of("Configs");
    public static readonly PdfName Contents = PdfName.Of("Contents");
    public static readonly PdfName CreationDate = PdfName.Of("CreationDate");
    public static readonly PdfName D = PdfName.Of("D");
    public static readonly PdfName Desc = PdfName.Of("Desc");
    public static readonly PdfName DescendantFonts = PdfName.Of("DescendantFonts");
    public static readonly PdfName Descent = PdfName.Of("Descent");
    public static readonly PdfName Dest = PdfName.Of("Dest");
    /// <summary>
    /// An output intent can embed its ICC profile through DestOutputProfile or point to an external
    /// profile through DestOutputProfileRef, so a check may need to look for either.
    /// </summary>
    public static readonly PdfName DestOutputProfile = PdfName.Of("DestOutputProfile");
    public static readonly PdfName DestOutputProfileRef = PdfName.Of("DestOutputProfileRef");
    public static readonly PdfName Differences = PdfName.Of("Differences");
    /// <summary>
    /// DigestLocation, DigestMethod and DigestValue are keys of a signature reference dictionary.
    /// </summary>
    public static readonly PdfName DigestLocation = PdfName.Of("DigestLocation");
    public static readonly PdfName DigestMethod = PdfName.Of("DigestMethod");
    public static readonly PdfName DigestValue = PdfName.Of("DigestValue");
    public static readonly PdfName DisplayDocTitle = PdfName.Of("DisplayDocTitle");
    public static readonly PdfName DocMDP = PdfName.Of("DocMDP");
    /// <summary>
    /// DW and W give CIDFont widths for horizontal writing, while DW2 and W2 give them for vertical
    /// writing, as selected by WMode.
    /// </summary>
    public static readonly PdfName DW = PdfName.Of("DW");
    public static readonly PdfName DW2 = PdfName.Of("DW2");
    /// <summary>
    /// EF inside a file specification holds the embedded stream itself. EmbeddedFiles is the name
    /// tree under the catalog's Names dictionary that lists such specifications.
    /// </summary>
    public static readonly PdfName EF = PdfName.Of("EF");
    public static readonly PdfName EmbeddedFiles = PdfName.Of("EmbeddedFiles");
    public static readonly PdfName Encoding = PdfName.Of("Encoding");
    public static readonly PdfName ExtGState = PdfName.Of("ExtGState");
    /// <summary>
    /// FFilter and FDecodeParms apply to a stream's data kept in an external file, not to the data
    /// inside the stream.
    /// </summary>
    public static readonly PdfName FFilter = PdfName.Of("FFilter");
    public static readonly PdfName FDecodeParms = PdfName.Of("FDecodeParms");
    /// <summary>
    /// FirstChar, LastChar and Widths work together: Widths should hold LastChar − FirstChar + 1
    /// entries, so codes 32 through 126 need 95 widths.
    /// </summary>
    public static readonly PdfName FirstChar = PdfName.Of("FirstChar");
    public static readonly PdfName Flags = PdfName.Of("Flags");
    public static readonly PdfName FontBBox = PdfName.Of("FontBBox");
    public static readonly PdfName FontDescriptor = PdfName.Of("FontDescriptor");
    /// <summary>
    /// FontFile carries Type 1 programs and FontFile2 carries TrueType programs. FontFile3 carries
    /// programs identified by the stream's Subtype, such as CIDFontType0C.
    /// </summary>
    public static readonly PdfName FontFile = PdfName.Of("FontFile");
    public static readonly PdfName FontFile2 = PdfName.Of("FontFile2");
    public static readonly PdfName FontFile3 = PdfName.Of("FontFile3");
    public static readonly PdfName FontName = PdfName.Of("FontName");
    public static readonly PdfName FontWeight = PdfName.Of("FontWeight");
    public static readonly PdfName FS = PdfName.Of("FS");
    public static readonly PdfName FT = PdfName.Of("FT");
    public static readonly PdfName G = PdfName.Of("G");
    public static readonly PdfName Group = PdfName.Of("Group");
    public static readonly PdfName HalftoneName = PdfName.Of("HalftoneName");
    public static readonly PdfName HalftoneType = PdfName.Of("HalftoneType");
    public static readonly PdfName HT = PdfName.Of("HT");
    public static readonly PdfName HTO = PdfName.Of("HTO");
    public static readonly PdfName HTP = PdfName.Of("HTP");
    public static readonly PdfName IC = PdfName.Of("IC");
    public static readonly PdfName ICCBased = PdfName.Of("ICCBased");
    public static readonly PdfName ID = PdfName.Of("ID");
    public static readonly PdfName Identity = PdfName.Of("Identity");
    /// <summary>
    /// IDTree is the structure tree root's name tree that maps element IDs to structure elements.
    /// </summary>
    public static readonly PdfName IDTree = PdfName.Of("IDTree");
    public static readonly PdfName Image = PdfName.Of("Image");
    public static readonly PdfName ImageMask = PdfName.Of("ImageMask");
    public static readonly PdfName K = PdfName.Of("K");
    public static readonly PdfName Length1 = PdfName.Of("Length1");
    public static readonly PdfName ListNumbering = PdfName.Of("ListNumbering");
    public static readonly PdfName Matte = PdfName.Of("Matte");
    public static readonly PdfName Info = PdfName.Of("Info");
    public static readonly PdfName Intent = PdfName.Of("Intent");
    public static readonly PdfName Interpolate = PdfName.Of("Interpolate");
    public static readonly PdfName ItalicAngle = PdfName.Of("ItalicAngle");
    public static readonly PdfName JavaScript = PdfName.Of("JavaScript");
    public static readonly PdfName Kids = PdfName.Of("Kids");
    public static readonly PdfName Lang = PdfName.Of("Lang");
    public static readonly PdfName LastChar = PdfName.Of("LastChar");
    public static readonly PdfName Marked = PdfName.Of("Marked");
    /// <summary>
    /// MarkInfo is a catalog dictionary whose Marked entry flags a tagged document.
    /// </summary>
    public static readonly PdfName MarkInfo = PdfName.Of("MarkInfo");
    /// <summary>
    /// MCID numbers a marked-content sequence in a content stream. MCR is the type of the
    /// dictionary a structure element uses to reference such a sequence.
    /// </summary>
    public static readonly PdfName MCID = PdfName.Of("MCID");
    public static readonly PdfName MCR = PdfName.Of("MCR");
    public static readonly PdfName ModDate = PdfName.Of("ModDate");
    public static readonly PdfName N = PdfName.Of("N");
    public static readonly PdfName Name = PdfName.Of("Name");
    public static readonly PdfName Names = PdfName.Of("Names");
    public static readonly PdfName Namespaces = PdfName.Of("Namespaces");
    public static readonly PdfName NeedAppearances = PdfName.Of("NeedAppearances");
    /// <summary>
    /// NeedsRendering is a catalog key that goes with the XFA entry of the interactive form
    /// dictionary.
    /// </summary>
    public static readonly PdfName NeedsRendering = PdfName.Of("NeedsRendering");
    public static readonly PdfName Next = PdfName.Of("Next");
    public static readonly PdfName Normal = PdfName.Of("Normal");
    public static readonly PdfName NS = PdfName.Of("NS");
    /// <summary>
    /// A number tree's Nums array alternates integer keys and values, as in [0 r0 1 r1], so its
    /// entries are read in pairs.
    /// </summary>
    public static readonly PdfName Nums = PdfName.Of("Nums");
    public static readonly PdfName OCProperties = PdfName.Of("OCProperties");
    public static readonly PdfName OPI = PdfName.Of("OPI");
    public static readonly PdfName OpenAction = PdfName.Of("OpenAction");
    public static readonly PdfName Ordering = PdfName.Of("Ordering");
    public static readonly PdfName Outlines = PdfName.Of("Outlines");
    /// <summary>
    /// Each entry of the catalog's OutputIntents array is an OutputIntent dictionary. Its S names
    /// the subtype, such as GTS_PDFA1, and OutputConditionIdentifier names the condition.
    /// </summary>
    public static readonly PdfName OutputConditionIdentifier = PdfName.Of("OutputConditionIdentifier");
    public static readonly PdfName OutputIntent = PdfName.Of("OutputIntent");
    public static readonly PdfName OutputIntents = PdfName.Of("OutputIntents");
    public static readonly PdfName P = PdfName.Of("P");
    public static readonly PdfName Params = PdfName.Of("Params");
    /// <summary>
    /// ParentTree is a number tree keyed by the StructParent and StructParents integers given
    /// below.
    /// </summary>
    public static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    public static readonly PdfName Pattern = PdfName.Of("Pattern");
    public static readonly PdfName PatternType = PdfName.Of("PatternType");
    /// <summary>
    /// Perms is a catalog dictionary whose entries include DocMDP and UR3.
    /// </summary>
    public static readonly PdfName Perms = PdfName.Of("Perms");
    public static readonly PdfName Pg = PdfName.Of("Pg");
    public static readonly PdfName PieceInfo = PdfName.Of("PieceInfo");
    public static readonly PdfName PresSteps = PdfName.Of("PresSteps");
    public static readonly PdfName Properties = PdfName.Of("Properties");
    public static readonly PdfName PS = PdfName.Of("PS");
    public static readonly PdfName Rect = PdfName.Of("Rect");
    public static readonly PdfName Ref = PdfName.Of("Ref");
    public static readonly PdfName Registry = PdfName.Of("Registry");
    public static readonly PdfName RegistryName = PdfName.Of("RegistryName");
    public static readonly PdfName Requirements = PdfName.Of("Requirements");
    public static readonly PdfName RI = PdfName.Of("RI");
    /// <summary>
    /// RoleMap maps custom structure types to standard ones. RoleMapNS does the same per namespace,
    /// and those namespaces are listed under Namespaces.
    /// </summary>
    public static readonly PdfName RoleMap = PdfName.Of("RoleMap");
    public static readonly PdfName RoleMapNS = PdfName.Of("RoleMapNS");
    public static readonly PdfName RV = PdfName.Of("RV");
    public static readonly PdfName S = PdfName.Of("S");
    public static readonly PdfName SD = PdfName.Of("SD");
    public static readonly PdfName Shading = PdfName.Of("Shading");
    public static readonly PdfName SMask = PdfName.Of("SMask");
    public static readonly PdfName StemV = PdfName.Of("StemV");
    public static readonly PdfName Stm = PdfName.Of("Stm");
    /// <summary>
    /// The singular StructParent belongs to annotations and XObjects, and the plural StructParents
    /// belongs to pages.
    /// </summary>
    public static readonly PdfName StructParent = PdfName.Of("StructParent");
    public static readonly PdfName StructParents = PdfName.Of("StructParents");
    public static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    public static readonly PdfName Subtype2 = PdfName.Of("Subtype2");
    public static readonly PdfName Supplement = PdfName.Of("Supplement");
    public static readonly PdfName Suspects = PdfName.Of("Suspects");
    public static readonly PdfName T = PdfName.Of("T");
    public static readonly PdfName Tabs = PdfName.Of("Tabs");
    public static readonly PdfName ToUnicode = PdfName.Of("ToUnicode");
    /// <summary>
    /// TR and TR2 both set transfer functions in a graphics state. TR2 may also hold the name
    /// Default.
    /// </summary>
    public static readonly PdfName TR = PdfName.Of("TR");
    public static readonly PdfName TR2 = PdfName.Of("TR2");
    public static readonly PdfName Transparency = PdfName.Of("Transparency");
    public static readonly PdfName TrueType = PdfName.Of("TrueType");
    public static readonly PdfName Type0 = PdfName.Of("Type0");
    public static readonly PdfName Type1 = PdfName.Of("Type1");
    public static readonly PdfName Type3 = PdfName.Of("Type3");
    public static readonly PdfName UF = PdfName.Of("UF");
    public static readonly PdfName UR3 = PdfName.Of("UR3");
    public static readonly PdfName URI = PdfName.Of("URI");
    public static readonly PdfName UseCMap = PdfName.Of("UseCMap");
    /// <summary>
    /// DisplayDocTitle lives inside the ViewerPreferences dictionary, not in the catalog itself.
    /// </summary>
    public static readonly PdfName ViewerPreferences = PdfName.Of("ViewerPreferences");
    public static readonly PdfName W = PdfName.Of("W");
    public static readonly PdfName W2 = PdfName.Of("W2");
    public static readonly PdfName Widths = PdfName.Of("Widths");
    public static readonly PdfName WMode = PdfName.Of("WMode");
    public static readonly PdfName XFA = PdfName.Of("XFA");
    public static readonly PdfName XML = PdfName.Of("XML");

    // Annotation-specific keys.
    public static readonly PdfName AnnotF = PdfName.Of("F");

    /// <summary>
    /// From here, most entries are names compared against a key's value, such as FlateDecode for a
    /// filter, Widget for an annotation subtype or Btn for a field type. A few are keys, such as
    /// Parent, Fields and the page boxes.
    /// </summary>
    public static readonly PdfName Default = PdfName.Of("Default");
    public static readonly PdfName None = PdfName.Of("None");
    public static readonly PdfName Unspecified = PdfName.Of("Unspecified");
    public static readonly PdfName FlateDecode = PdfName.Of("FlateDecode");
    /// <summary>
    /// GTS_PDFA1 is the output-intent subtype that PDF/A uses, and GTS_PDFX is the one PDF/X uses.
    /// </summary>
    public static readonly PdfName GtsPdfa1 = PdfName.Of("GTS_PDFA1");
    public static readonly PdfName Widget = PdfName.Of("Widget");
    public static readonly PdfName Btn = PdfName.Of("Btn");
    public static readonly PdfName Popup = PdfName.Of("Popup");
    public static readonly PdfName Link = PdfName.Of("Link");
    public static readonly PdfName Parent = PdfName.Of("Parent");
    public static readonly PdfName Fields = PdfName.Of("Fields");
    public static readonly PdfName GtsPdfx = PdfName.Of("GTS_PDFX");
    /// <summary>
    /// GTS_PDFXVersion is a document-information key that names the PDF/X version claimed.
    /// </summary>
    public static readonly PdfName GtsPdfxVersion = PdfName.Of("GTS_PDFXVersion");
    public static readonly PdfName OutputCondition = PdfName.Of("OutputCondition");
    /// <summary>
    /// Trapped in the document information dictionary takes a name such as True or False, not a
    /// boolean.
    /// </summary>
    public static readonly PdfName Trapped = PdfName.Of("Trapped");
    public static readonly PdfName Title = PdfName.Of("Title");
    /// <summary>
    /// Of these page boxes, MediaBox and CropBox can be inherited through the page tree's Parent
    /// chain, so reading one page dictionary alone may not find them.
    /// </summary>
    public static readonly PdfName TrimBox = PdfName.Of("TrimBox");
    public static readonly PdfName BleedBox = PdfName.Of("BleedBox");
    public static readonly PdfName ArtBox = PdfName.Of("ArtBox");
    public static readonly PdfName CropBox = PdfName.Of("CropBox");
    public static readonly PdfName MediaBox = PdfName.Of("MediaBox");

    // Additional COS keys.
    public static readonly PdfName PrinterMark = PdfName.Of("PrinterMark");
    /// <summary>
    /// PrinterMark and TrapNet are annotation subtype values, compared against an annotation's
    /// Subtype.
    /// </summary>
    public static readonly PdfName TrapNet = PdfName.Of("TrapNet");
    /// <summary>
    /// These are name objects, so a PDF boolean true or false never equals them.
    /// </summary>
    public static readonly PdfName True = PdfName.Of("True");
    public static readonly PdfName False = PdfName.Of("False");
}
