using Garrarix.Pdf.Objects;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace Garrarix.Pdf.Review;

/// <summary>
/// Handling of a rich-text stream (a <c>/RC</c> state-change remark or an XFDF <c>&lt;contents-richtext&gt;</c>):
/// parsing it as a fragment, flattening it to plain text, and serializing it back out.
/// </summary>
/// <remarks>
/// <para>
/// A rich-text stream is an XML fragment, but not a complete document: it typically carries multiple root
/// elements and, from PDF producers, no XML namespace at all. Parsing it therefore has to be a fragment parse,
/// and flattening it has to look at the element names rather than at any namespace. Both the <c>/RC</c> value and
/// the XFDF <c>rtcontents</c> need exactly this, which is why it lives here rather than in either model.
/// </para>
/// </remarks>
internal static class RichText
{
  /// <summary>The element depth past which a stream is discarded rather than parsed.</summary>
  /// <remarks>
  /// <para>
  /// A remark is a few elements deep at most, so this cap has no effect on a real one; it exists because
  /// <see cref="XNode.ReadFrom" /> recurses one stack frame per element, and an adversarial stream nested this deep
  /// would otherwise overflow the stack rather than surface as the stream being unreadable.
  /// </para>
  /// </remarks>
  public const int MaxDepth = 256;

  /// <summary>The parse settings shared by every read of a rich-text stream.</summary>
  private static readonly XmlReaderSettings Settings = new XmlReaderSettings {
    DtdProcessing = DtdProcessing.Prohibit,
    XmlResolver = null,
    ConformanceLevel = ConformanceLevel.Fragment,
    IgnoreComments = true,
    IgnoreProcessingInstructions = true
  };

  /// <summary>
  /// Whether a reader has descended deeper than <see cref="MaxDepth" />.
  /// </summary>
  public static bool IsTooDeep( XmlReader reader )
  {
    while( reader.Read() ) {
      if( reader.Depth > MaxDepth ) {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Parses a rich-text stream into its top-level nodes: elements, plus whatever text sits between them.
  /// </summary>
  /// <returns>
  /// The nodes; or <see langword="null" /> when <paramref name="richText" /> is unreadable or carries no element.
  /// </returns>
  public static List<XNode> Parse( string richText )
  {
    if( string.IsNullOrWhiteSpace( richText ) ) {
      return null;
    }

    try {
      // This sizing pass only reads, so depth is checked before ReadFrom can recurse. It consumes
      // its reader, so parsing needs a second one. The root is depth 0, so a node under 257 nested
      // elements reaches depth 257 and rejects the stream.
      using( var sizer = XmlReader.Create( new StringReader( richText ), Settings ) )
        if( IsTooDeep( sizer ) ) {
          return null;
        }

      using var reader = XmlReader.Create( new StringReader( richText ), Settings );
      var nodes = new List<XNode>();
      // Leading whitespace before the first element or text is skipped, so it never becomes a
      // node.
      reader.MoveToContent();

      while( !reader.EOF ) {
        switch( reader.NodeType ) {
          case XmlNodeType.Element:
          case XmlNodeType.Text:
          case XmlNodeType.CDATA:
          case XmlNodeType.Whitespace:
          case XmlNodeType.SignificantWhitespace:
            // ReadFrom leaves the reader past the node, so no Read follows. The default branch
            // must Read, or the loop never ends.
            nodes.Add( XNode.ReadFrom( reader ) );
            break;
          default:
            reader.Read();
            break;
        }
      }

      // Text with no element at all counts as unreadable, so plain text is never taken for rich
      // text.
      return nodes.Exists( n => n is XElement ) ? nodes : null;
    } catch( Exception x ) when( MalformedXml.Is( x ) ) {
      return null;
    }
  }

  /// <summary>Whether the text parses as a rich-text stream.</summary>
  public static bool IsValid( string richText )
  {
    return Parse( richText ) is not null;
  }

  /// <summary>
  /// The plain text of rich-text nodes: element names are dropped, block boundaries become line breaks.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This is what an XFDF comment's <c>contents</c> carries, next to the complete rich text, so a consumer that
  /// does not understand the latter still has a readable remark.
  /// </para>
  /// </remarks>
  public static string ToPlainText( IEnumerable<XNode> nodes )
  {
    var builder = new StringBuilder();

    foreach( var node in nodes ) {
      Append( builder, node );
    }

    // The last block leaves a trailing break, trimmed here: "<p>a</p><p>b</p>" yields "a\nb".
    return builder.ToString().TrimEnd( '\n', '\r' );
  }

  /// <summary>Serializes rich-text nodes back to text, without the indentation a document would get.</summary>
  public static string Serialize( IEnumerable<XNode> nodes )
  {
    return string.Concat( nodes.Select( n => n.ToString( SaveOptions.DisableFormatting ) ) );
  }

  /// <summary>
  /// Appends the text of <paramref name="root" /> to <paramref name="builder" /> as an explicit-stack walk in
  /// document order.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The walk is iterative so that a deep subtree cannot overflow the stack. Each block element is pushed again
  /// as a <see langword="true" /> frame beneath its children, so the line break it stands for surfaces after the
  /// children's text has been appended.
  /// </para>
  /// </remarks>
  private static void Append( StringBuilder builder, XNode root )
  {
    var stack = new Stack<(XNode Node, bool Break)>();
    stack.Push( (root, false) );

    while( stack.Count > 0 ) {
      var (node, brk) = stack.Pop();

      if( brk ) {
        builder.Append( '\n' );
        continue;
      }

      switch( node ) {

        case XText text:
          // Whitespace-only text at top level or between blocks is layout and dropped. Inside p or
          // span it is a real space and kept.
          if( string.IsNullOrWhiteSpace( text.Value ) && text.Parent?.Name.LocalName is null or "body" or "div" or "ul" or "ol" ) {
            break;
          }

          builder.Append( text.Value );
          break;

        case XElement element:
          if( element.Name.LocalName == "br" ) {
            builder.Append( '\n' );
            break;
          }

          if( element.Name.LocalName is "p" or "div" or "li" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" ) {

            // A break is added only when text precedes without one, so adjacent blocks are
            // separated by one break, not two.
            if( builder.Length > 0 && builder[builder.Length - 1] != '\n' ) {
              builder.Append( '\n' );
            }

            // The line break sits beneath the element's children, to take effect once their text was appended.
            stack.Push( (element, true) );
          }

          var children = element.Nodes().ToList();

          // Pushed in reverse so the first child is the first one popped, which keeps the document order.
          for( int i = children.Count - 1; i >= 0; i-- ) {
            stack.Push( (children[i], false) );
          }

          break;
      }
    }
  }
}
