using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>A link read from a page: the rectangle, what it opens, and the annotation itself for
/// anything else it carries.</summary>
public sealed class PdfLink {
 internal PdfLink(PdfAnnotation annotation)=>Annotation=annotation;
 public PdfAnnotation Annotation{get;}

/// <summary>The clickable rectangle.</summary>
 public PdfRectangle Area=>Annotation.Rectangle;

/// <summary>Where the link opens, whether it is stored as Dest or as a GoTo action. Null for a URI,
/// launch, or any other action, which carry a target that is not a document position.</summary>
 public PdfDestination? Destination {get{
  var dictionary=Annotation.Dictionary;
  var document=Annotation.Page.Document;
  // A Dest entry takes precedence over any action.
  if(dictionary.Get(DocumentNames.Dest) is{}dest)return PdfDestination.Read(document,dest);
  if(dictionary.GetDictionary(DocumentNames.A) is not{}action||!DocumentNames.GoTo.Equals(action.GetName(DocumentNames.S)))return null;
  return PdfDestination.Read(document,action.Get(DocumentNames.D));
 }}

/// <summary>The target of a URI link, or null when this is navigation rather than a web address.</summary>
 public string? Uri {get{
  if(Annotation.Dictionary.GetDictionary(DocumentNames.A) is not{}action)return null;
  if(!AnnotationNames.URI.Equals(action.GetName(DocumentNames.S)))return null;
  // Only URI actions yield text; every other action gives null.
  return Cos.Text(action.Get(AnnotationNames.URI));
 }}

 public override string ToString() {
  // A URI is reported before a destination; a link with neither reads as "link to nothing".
  if(Uri is{}web)return "link to "+web;
  return "link to "+(Destination?.ToString()??"nothing");
 }
}
