/*
 * Removes one optional content layer from a document. Each page's resources are searched for
 * Properties entries and XObjects whose OC scope refers only to gone groups, and the page content
 * is rewritten to drop or retag marked content and Do calls that use those names. The same is done
 * for referenced Form XObjects and annotation appearance streams. Annotations scoped to the layer
 * are either deleted or unscoped. A Walk carries the shared state, and resource entries are
 * deleted only at the end, and only where all content using them was read.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Document;

static class PdfLayerRemoval {
// Writer-produced content cannot nest anywhere near this deep. The cap bounds a hostile file
// whose Form resources reference each other into an exponential self-join.
 const int MaxFormDepth=32;
 /// <summary>
 /// Written in place of the "/OC /name BDC" opening when content is kept, so the matching EMC still
 /// closes a marked-content sequence.
 /// </summary>
 static readonly byte[] KeptTag="/AwzLayer BMC"u8.ToArray();
 static readonly PdfName[] AppearanceStates=[PdfName.Of("N"),PdfName.Of("R"),PdfName.Of("D")];

 /// <summary>
 /// State for one Run: Gone holds object numbers of removed groups, Visited stops a Form dictionary
 /// from being processed twice, Unreadable marks resources whose content could not be decoded, and
 /// Forgotten queues name deletions.
 /// </summary>
 sealed class Walk(PdfDocument document,HashSet<int> gone,bool removeContent) {
  public PdfDocument Document { get; }=document;
  public HashSet<int> Gone { get; }=gone;
  public bool RemoveContent { get; }=removeContent;
  public HashSet<PdfDictionary> Visited { get; }=new(ReferenceEqualityComparer.Instance);
  public HashSet<PdfDictionary> Unreadable { get; }=new(ReferenceEqualityComparer.Instance);
  public List<(PdfDictionary Resources,PdfName Key,HashSet<PdfName> Names)> Forgotten { get; }=[];

  public void Forget(PdfDictionary resources,PdfName key,HashSet<PdfName> names) {
   // Empty sets are not queued, so only resources that actually lost names are touched later.
   if(names.Count>0)Forgotten.Add((resources,key,names));
  }
 }

 public static void Run(PdfDocument document,PdfReference layer,bool removeContent) {
  // Groups are matched by object number alone; the generation of the reference is not compared.
  var walk=new Walk(document,new HashSet<int>{layer.Id.Number},removeContent);
  foreach(var page in document.Pages) {
   var resources=page.Dictionary.GetDictionary(PdfName.Resources)??Cos.Inherited(page.Dictionary,PdfName.Resources)?.Resolve() as PdfDictionary;
   if(resources is not null) {
    var properties=Names(resources,walk.Gone);
    var drawings=Drawings(resources,walk);
    // Content is decoded only when some name matched, so pages untouched by the layer keep their
    // streams.
    if(properties.Count>0||drawings.Count>0) {
     var joined=Join(page.Dictionary);
     // When the content cannot be joined, its resources go into Unreadable, so the names the
     // content still uses are not deleted.
     if(joined is null)walk.Unreadable.Add(resources);else {
      var rewrite=Rewrite(joined,properties,removeContent,drawings);
      // A rewrite replaces Contents with one new stream, even if Contents was an array.
      if(rewrite is not null)page.Dictionary[PdfName.Contents]=document.File.Objects.Add(document.ResourceWriter.CreateStream(new(),rewrite));
     }
    }
    // Forms are walked even when the page itself had no match, since a nested form may use the
    // layer.
    Forms(walk,resources,0);
    walk.Forget(resources,DocumentNames.Properties,properties);
    walk.Forget(resources,PdfName.XObject,drawings);
   }
   var annotations=page.Dictionary.GetArray(DocumentNames.Annots);
   if(annotations is null)continue;
   var chosen=new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
   foreach(var item in annotations) {
    if(item.Resolve() is not PdfDictionary annotation)continue;
    // With removeContent the whole annotation is dropped; otherwise only its OC entry is removed,
    // so it is no longer tied to the gone layer.
    if(annotation[DocumentNames.OC] is{}scope&&IsGone(scope,walk.Gone)) {
     if(removeContent) {chosen.Add(annotation);continue;}
     annotation.Remove(DocumentNames.OC);
    }
    Appearances(walk,annotation);
   }
   if(chosen.Count>0) {
    // Widgets belonging to form fields are removed through PdfFormFields before the annotations
    // leave the page.
    var owned=PdfFormFields.WidgetsOf(page.Dictionary).Where(w=>chosen.Contains(w.Item1)).ToList();
    if(owned.Count>0)PdfFormFields.RemoveWidgets(document,owned);
    page.Annotations.RemoveAll(chosen);
   }
  }
  // Deferred until every page is done: a resources dictionary shared by pages or forms keeps its
  // entries if any user of it was Unreadable.
  foreach(var(resources,key,names) in walk.Forgotten) {
   if(!walk.Unreadable.Contains(resources))Forget(resources,key,names);
  }
 }

 static void Appearances(Walk walk,PdfDictionary annotation) {
  if(annotation.GetDictionary(AnnotationNames.AP) is not{}states)return;
  foreach(var name in AppearanceStates) {
   var state=states[name];
   // Only referenced streams are passed to Form, because a rewrite replaces the object by its
   // number; a subdictionary maps appearance names to streams.
   if(state is PdfReference reference&&reference.Resolve() is PdfStream direct) {
    Form(walk,reference,direct,0);continue;
   }
   if(state?.Resolve() is not PdfDictionary dictionary)continue;
   foreach(var(_,value) in dictionary) {
    if(value is PdfReference branch&&branch.Resolve() is PdfStream stream)Form(walk,branch,stream,0);
   }
  }
 }

/// <summary>A scope array loses each member that has gone. Returns true when no scope is left either.</summary>
 static bool IsGone(PdfObject value,HashSet<int> gone) {
  // IsGone also edits a membership dictionary in place. Example: OCGs [5 0 R 7 0 R] with gone {5}
  // becomes [7 0 R]; OCGs is still present, so the result is false.
  if(value is PdfReference direct&&gone.Contains(direct.Id.Number))return true;
  if(value.Resolve() is not PdfDictionary dictionary||!PdfLayerMembership.MembershipType.Equals(dictionary.GetName(PdfName.Type)))return false;
  if(dictionary[DocumentNames.OCGs] is PdfReference dependent&&gone.Contains(dependent.Id.Number))dictionary.Remove(DocumentNames.OCGs);
  else if(dictionary[DocumentNames.OCGs]?.Resolve() is PdfArray group) {
   for(int i=group.Count-1;i>=0;i--)if(group[i]is PdfReference member&&gone.Contains(member.Id.Number))group.RemoveAt(i);
   if(group.Count==0)dictionary.Remove(DocumentNames.OCGs);
  }
  if(dictionary[PdfLayerMembership.VisibilityExpression] is{}expression) {
   var pruned=Prune(expression,gone,0);
   if(!ReferenceEquals(pruned,expression)) {
    if(pruned is null)dictionary.Remove(PdfLayerMembership.VisibilityExpression);
    else dictionary[PdfLayerMembership.VisibilityExpression]=pruned;
   }
  }
  return !dictionary.ContainsKey(DocumentNames.OCGs)&&!dictionary.ContainsKey(PdfLayerMembership.VisibilityExpression);
 }

 /// <summary>
 /// Keeps the operator at index 0 and prunes operands recursively. With gone {5}: [/Or 5 0 R 7 0 R]
 /// becomes [/Or 7 0 R], while [/Not 5 0 R] becomes null. Beyond MaxFormDepth the expression is
 /// returned unchanged.
 /// </summary>
 static PdfObject? Prune(PdfObject expression,HashSet<int> gone,int depth) {
  if(expression is PdfReference reference)return gone.Contains(reference.Id.Number)?null:expression;
  if(depth>MaxFormDepth||expression.Resolve() is not PdfArray{Count:>=1}array)return expression;
  var kept=new List<PdfObject>();
  bool changed=false;
  for(int i=1;i<array.Count;i++) {
   var item=Prune(array[i],gone,depth+1);
   // Changes are detected by reference identity, so an untouched array is returned as the same
   // object and its caller leaves the dictionary alone.
   changed|=!ReferenceEquals(item,array[i]);
   if(item is not null)kept.Add(item);
  }
  if(!changed)return expression;
// An empty operand would leave a valid-shaped expression that matches everything.
  return kept.Count==0?null:new PdfArray([array[0],..kept]);
 }

 static HashSet<PdfName> Names(PdfDictionary resources,HashSet<int> gone) {
  var found=new HashSet<PdfName>();
  if(resources.GetDictionary(DocumentNames.Properties) is not{}properties)return found;
  foreach(var(name,value) in properties)if(IsGone(value,gone))found.Add(name);
  return found;
 }

 static void Forget(PdfDictionary resources,PdfName key,HashSet<PdfName> names) {
  if(resources.GetDictionary(key) is not{}entries||!names.Any(entries.ContainsKey))return;
  // An indirect entry is replaced by a ShallowCopy of it, and names are removed from that copy
  // rather than from the referenced object.
  if(resources[key] is PdfReference)resources[key]=entries=PdfPage.ShallowCopy(entries);
  foreach(var name in names)entries.Remove(name);
 }

 static HashSet<PdfName> Drawings(PdfDictionary resources,Walk walk) {
  var found=new HashSet<PdfName>();
  if(resources.GetDictionary(PdfName.XObject) is not{}xobjects)return found;
  foreach(var(name,value) in xobjects) {
   if(value.Resolve() is not PdfStream stream)continue;
   // Without removeContent the XObject's OC is removed instead, and its name is not returned for
   // Do removal.
   if(stream.Dictionary[DocumentNames.OC] is{}scope&&IsGone(scope,walk.Gone)) {
    if(walk.RemoveContent)found.Add(name);else stream.Dictionary.Remove(DocumentNames.OC);
   }
  }
  return found;
 }

 static void Forms(Walk walk,PdfDictionary resources,int depth) {
  if(depth>MaxFormDepth||resources.GetDictionary(PdfName.XObject) is not{}xobjects)return;
  foreach(var(_,value) in xobjects) {
   if(value is not PdfReference reference||value.Resolve() is not PdfStream form||!DocumentNames.Form.Equals(form.Dictionary.GetName(PdfName.Subtype)))continue;
   Form(walk,reference,form,depth);
  }
 }

 static void Form(Walk walk,PdfReference reference,PdfStream form,int depth) {
  // Visited compares dictionaries by identity, which also ends reference cycles that the depth cap
  // alone would only bound.
  if(depth>MaxFormDepth||!walk.Visited.Add(form.Dictionary)||form.Dictionary.GetDictionary(PdfName.Resources) is not{}resources)return;
  var properties=Names(resources,walk.Gone);
  var drawings=Drawings(resources,walk);
  var content=properties.Count>0||drawings.Count>0?Read(form):null;
  if(content is null&&(properties.Count>0||drawings.Count>0))walk.Unreadable.Add(resources);
  if(content is not null) {
   var rewrite=Rewrite(content,properties,walk.RemoveContent,drawings);
   if(rewrite is not null) {
    var dictionary=new PdfDictionary();
    // Length, Filter and DecodeParms are dropped because the rewrite is decoded bytes that
    // CreateStream encodes anew.
    foreach(var(key,value) in form.Dictionary)if(!key.Equals(PdfName.Length)&&!key.Equals(PdfName.Filter)&&!key.Equals(PdfName.Of("DecodeParms")))dictionary[key]=value;
    walk.Document.File.Objects.Set(reference.Id.Number,walk.Document.ResourceWriter.CreateStream(dictionary,rewrite));
   }
  }
  // Nested forms are visited whether or not this form was rewritten.
  Forms(walk,resources,depth+1);
  walk.Forget(resources,DocumentNames.Properties,properties);
  walk.Forget(resources,PdfName.XObject,drawings);
 }

/// <summary>A damaged stream or an unsupported filter leaves the content alone rather than
/// abandoning the rest of the sheet, so only the broken drawing survives the removal.</summary>
 static byte[]? Read(PdfStream stream) {
  try {return stream.ReadDecoded();}
  catch(Exception exception)when(exception is PdfParseException or InvalidDataException or NotSupportedException){return null;}
 }

 internal static byte[]? Join(PdfDictionary page) {
  var contents=page.Get(PdfName.Contents);
  // A missing or null Contents counts as empty content; null return means unreadable or malformed.
  if(contents is null||contents is PdfNull)return[];
  if(contents is PdfStream single)return Read(single);
  if(contents is not PdfArray array)return null;
  var output=new ArrayBufferWriter<byte>();
  foreach(var item in array) {
   var resolved=item.Resolve();
   if(resolved is PdfNull)continue;
   if(resolved is not PdfStream stream)return null;
   var bytes=Read(stream);
   if(bytes is null)return null;
   // The newline keeps the last token of one stream from merging with the first of the next.
   output.Write(bytes);output.Write("\n"u8);
  }
  return output.WrittenSpan.ToArray();
 }

/// <summary>Keeps or removes the content of a layer while copying the rest of the stream byte for
/// byte. Null means nothing in the stream belonged to a gone layer and it needs no rewrite.</summary>
 internal static byte[]? Rewrite(ReadOnlySpan<byte> content,HashSet<PdfName> names,bool remove,HashSet<PdfName>? drawings=null) {
  // copied is the first content offset not yet written, or -1 while a removed sequence is being
  // skipped. removed mirrors BDC/BMC nesting, and removing is the stack depth of the sequence
  // being dropped.
  var output=new ArrayBufferWriter<byte>(Math.Max(content.Length,16));
  var lexer=new PdfLexer(content);
  int copied=0;
  bool found=false;
  var removed=new Stack<bool>();
  int removing=-1;
  (PdfTokenKind Kind,int Start,PdfName? Name)previous=default,before=default;
  for(;;) {
   var kind=lexer.Next();
   if(kind==PdfTokenKind.EndOfInput)break;
   // Operands are tracked in previous and before, which are cleared after each operator, so only
   // "/OC /name BDC" with both names directly before BDC matches.
   if(kind!=PdfTokenKind.Keyword) {
    before=previous;
    previous=(kind,lexer.TokenStart,kind==PdfTokenKind.Name?lexer.NameValue:null);continue;
   }
   var token=lexer.TokenBytes;
   if(token.SequenceEqual("ID"u8))lexer.Position=InlineImageEnd(content,lexer.Position);
   else if(token.SequenceEqual("BDC"u8)) {
    bool removable=before.Kind==PdfTokenKind.Name&&before.Name?.ToString()=="OC"&&previous.Kind==PdfTokenKind.Name&&previous.Name is {}labelled&&names.Contains(labelled);
    removed.Push(removable);
    // A match nested inside a sequence already being removed changes nothing. Example, remove with
    // names {L1}: "q /OC /L1 BDC 0 0 m EMC Q" gives "q " then " Q"; keeping gives "q ", KeptTag,
    // then " 0 0 m EMC Q".
    if(removable&&removing<0) {
     found=true;output.Write(content.Slice(copied,before.Start-copied));
     if(remove) {removing=removed.Count;copied=-1;}
     else {output.Write(KeptTag);copied=lexer.Position;}
    }
   } else if(token.SequenceEqual("Do"u8)) {
    // A "/name Do" for a dropped XObject is cut from the name's start to the end of Do.
    if(removing<0&&drawings is{Count:>0}&&previous.Kind==PdfTokenKind.Name&&previous.Name is {}drawn&&drawings.Contains(drawn)) {
     found=true;output.Write(content.Slice(copied,previous.Start-copied));copied=lexer.Position;
    }
   } else if(token.SequenceEqual("BMC"u8)) removed.Push(false);
   else if(token.SequenceEqual("EMC"u8)&&removed.Count>0) {
    if(removed.Count==removing) {removing=-1;copied=lexer.Position;}
    removed.Pop();
   }
   previous=default;before=default;
  }
  // Null tells callers to keep the original stream.
  if(!found)return null;
  // If a removed sequence never closes, copied stays -1 and the rest of the content is dropped.
  if(copied>=0)output.Write(content.Slice(copied));
  return output.WrittenSpan.ToArray();
 }

/// <summary>Resumes scanning after the ID operator; the inline image data is binary, so it is
/// skipped up to the EI that ends it.</summary>
 static int InlineImageEnd(ReadOnlySpan<byte> content,int start) {
  // The binary image data may contain any bytes, so the lexer is moved past it. Without a matching
  // EI the whole remaining content is skipped.
  for(int index=start;index+1<content.Length;index++) {
   if(content[index]!='E'||content[index+1]!='I')continue;
   // EI counts only as a separate token: preceded by whitespace or the start of the content, and
   // followed by whitespace, a delimiter, or the end.
   bool head=index==0||PdfLexer.IsWhitespace(content[index-1]);
   bool tail=index+2>=content.Length||PdfLexer.IsWhitespace(content[index+2])||PdfLexer.IsDelimiter(content[index+2]);
   if(head&&tail)return index+2;
  }
  return content.Length;
 }
}
