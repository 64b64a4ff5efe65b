using Garrarix.Pdf.Files;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Markdown;

/// <summary>
/// Writes Markdown blocks with the shared layout engine.
/// </summary>
internal sealed class MarkdownWriter(
   MarkdownLayoutOptions options,
   IReadOnlyDictionary<string, (string Url, string Title)> references)
{
   internal const int CodeLinesPerBox = 24;
   private readonly Dictionary<string, MarkdownImage?> _images = new(StringComparer.Ordinal);
   private const double CodePadding = 6.0;
   internal const double TableScale = 0.9;
   private const double TablePadY = 3.0;
   private const double TablePadX = 4.0;
   private readonly Dictionary<string, TextSpan> _footnotes = new(StringComparer.OrdinalIgnoreCase);
   private long _imageBytes;
   private readonly Dictionary<HeadingBlock, string> _anchors = new(ReferenceEqualityComparer.Instance);
   private readonly HashSet<string> _slugs = new(StringComparer.Ordinal);
   private const double ContentBuilderLineHeight = 1.25;

   /// <summary>
   /// Finds the destinations in this document that something actually points
   /// at, so a heading link can become an in-document jump. The document is
   /// read to a fixed point: a table of contents sits above the headings it
   /// links to, and the heading strings are only known once the blocks are in
   /// hand.
   /// </summary>
   public void FindAnchors(List<Block> blocks)
   {
      List<HeadingBlock> headings = [];
      HashSet<string> targets = new(StringComparer.Ordinal);

      // Reference definitions whose URL starts with '#' are targets too, with the '#' dropped.
      foreach ((string Url, string Title) reference in references.Values)
      {
         string url = reference.Url;
         if (url.StartsWith('#'))
         {
            targets.Add(url[1..]);
         }
      }

      // An explicit stack walks quotes and list items without recursion, so deep nesting cannot
      // exhaust the call stack. List items are pushed last to first so the first item is popped
      // first.
      Stack<List<Block>> pending = new();
      pending.Push(blocks);
      while (pending.TryPop(out List<Block>? group))
      {
         for (int i = group.Count - 1; i >= 0; i--)
         {
            switch (group[i])
            {
               case HeadingBlock heading:
                  headings.Add(heading);
                  Targets(heading.Text, targets);
                  break;
               case ParagraphBlock paragraph:
                  Targets(paragraph.Text, targets);
                  break;
               case QuoteBlock quote:
                  pending.Push(quote.Children);
                  break;
               case ListBlock list:
                  for (int j = list.Items.Count - 1; j >= 0; j--)
                  {
                     pending.Push(list.Items[j]);
                  }
                  break;
               case TableBlock table:
                  foreach (string cell in table.Header.Concat(table.Rows.SelectMany(r => r)))
                  {
                     Targets(cell, targets);
                  }
                  break;
            }
         }
      }

      // Each group is walked backwards, so reversing puts the headings of one group back in
      // document order; headings inside a quote or list item come after those of the group that
      // holds them. Slug numbering follows this order.
      headings.Reverse();
      Dictionary<string, int> used = new(StringComparer.Ordinal);
      foreach (HeadingBlock heading in headings)
      {
         // Footnote markers are left out, so a note on a heading does not change its slug.
         string slug = Slug(
            string.Concat(InlineParser.Parse(heading.Text, references)
                                      .Where(r => !r.Style.HasFlag(InlineStyle.Footnote))
                                      .Select(r => r.Text)));
         // A repeated slug gets a suffix from the count of earlier uses: the first "Intro" keeps
         // "intro", the third becomes "intro-2".
         if (used.TryGetValue(slug, out int count))
         {
            used[slug] = count + 1;
            slug = string.Create(CultureInfo.InvariantCulture, $"{slug}-{count}");
         }
         else
         {
            used[slug] = 1;
         }

         // A heading of punctuation only has an empty slug; it is still counted but gets no
         // anchor.
         if (slug.Length == 0)
         {
            continue;
         }

         _slugs.Add(slug);
         if (targets.Contains(slug))
         {
            _anchors[heading] = slug;
         }
      }

      // Only slugs that are both a heading and a link target remain, so Span makes a "#" link a
      // jump only when its heading exists; any other stays underlined text.
      _slugs.IntersectWith(targets);
   }

   /// <summary>
   /// Collects the fragments of in-document links.
   /// </summary>
   private static void Targets(string text, HashSet<string> targets)
   {
      int at = 0;
      while ((at = text.IndexOf("](#", at, StringComparison.Ordinal)) >= 0)
      {
         int start = at + 3;
         int end = start;
         // The fragment ends at a space, quote, closing parenthesis or newline, so a link written
         // as (#setup "Title") yields "setup".
         while (end < text.Length
                && text[end] is not (' ' or '"' or '\'' or ')' or '\n'))
         {
            end++;
         }

         targets.Add(text[start..end]);
         // Resuming at the end of the fragment keeps the scan moving forward on every match.
         at = end;
      }
   }

   /// <summary>
   /// The anchor slug of a heading's text, in the common way used on GitHub:
   /// lower-case letters, digits, hyphens and underscores, with each space
   /// becoming a hyphen and everything else dropped.
   /// </summary>
   internal static string Slug(string text)
   {
      StringBuilder slug = new(text.Length);
      // Trimming first keeps outer spaces from becoming hyphens. Each space or tab becomes its own
      // hyphen, so "Hello,  World!" gives "hello--world"; non-ASCII letters are kept.
      string trimmed = text.Trim();
      for (int i = 0; i < trimmed.Length; i++)
      {
         char c = trimmed[i];
         if (char.IsLetterOrDigit(c) || c is '-' or '_')
         {
            slug.Append(char.ToLowerInvariant(c));
         }
         else if (c is '\t' or ' ')
         {
            slug.Append('-');
         }
      }

      return slug.ToString();
   }

   /// <summary>
   /// Writes blocks; <paramref name="tight"/> suppresses gaps between blocks
   /// (inside list items).
   /// </summary>
   public void Write(IContent content, List<Block> blocks, PdfColor? color, bool tight)
   {
      double gap = tight ? 0 : options.BlockSpacing;
      foreach (Block block in blocks)
      {
         switch (block)
         {
            case HeadingBlock heading:
               content.Heading(heading.Level, Rich(heading.Text), color: color).KeepWithNext();
               // Only headings some link points at get an id.
               if (_anchors.TryGetValue(heading, out string? anchor))
               {
                  content.Id(anchor);
               }
               break;
            case HtmlBlock html:
               content.Text(
                  Plain(html.Text, html.Preformatted),
                  html.Preformatted ? options.FontSize * options.CodeScale : options.FontSize,
                  lineHeight: options.LineHeight,
                  color: color,
                  spaceAfter: gap);
               break;
            case ParagraphBlock paragraph:
               if (options.FileProvider is not null
                   && LoadImage(paragraph.Text) is var (image, alt))
               {
                  content.Add(new ImageElement(image.Frame, null, null, null, image.XObject));
                  if (alt.Length > 0)
                  {
                     content.Alt(alt);
                  }
                  // An image element carries no spacing of its own, so the block gap follows it
                  // here.
                  if (gap > 0)
                  {
                     content.Space(gap);
                  }
               }
               else
               {
                  content.Text(Rich(paragraph.Text), options.FontSize, lineHeight: options.LineHeight, color: color, spaceAfter: gap);
               }
               break;
            case CodeBlock code:
               WriteCode(content, code.Text);
               break;
            case QuoteBlock quote:
               // Quote children are always written loose and in the quote colour, whatever the
               // parent's tightness.
               content.Indent(options.QuoteIndent, c => Write(c, quote.Children, options.QuoteColor, false));
               break;
            case ListBlock list:
               WriteList(content, list, color);
               // A tight parent adds no gap after a nested list.
               if (!tight)
               {
                  content.Space(options.BlockSpacing);
               }
               break;
            case ThematicBreakBlock:
               content.Canvas(
                  options.FontSize * 1.5,
                  (canvas, size) =>
                  {
                     canvas
                        .SaveState()
                        .SetStrokeColor(options.RuleColor)
                        .SetLineWidth(0.75)
                        .MoveTo(0, size.Height / 2)
                        .LineTo(size.Width, size.Height / 2)
                        .Stroke()
                        .RestoreState();
                  }).Artifact();
               break;
            case TableBlock table:
               WriteTable(content, table);
               break;
         }
      }
   }

   /// <summary>
   /// Lays a list out with a marker column sized to its own numbers, and ties
   /// each marker to its item, so a list that happens to start on a page is
   /// never left holding a marker with nothing after it.
   /// </summary>
   private void WriteList(IContent content, ListBlock list, PdfColor? color)
   {
      string[] markers = new string[list.Items.Count];
      for (int i = 0; i < markers.Length; i++)
      {
         markers[i] = list.Ordered
            ? ((long)list.Start + i).ToString(CultureInfo.InvariantCulture) + (list.Marker == ')' ? ")" : ".")
            : "•";
      }

      // Only ordered lists are measured; bullets use the configured indent.
      double indent = ListIndent(list.Ordered ? markers : [], options);
      string system = list.Ordered ? "Decimal" : "Disc";
      for (int i = 0; i < list.Items.Count; i++)
      {
         List<Block> item = list.Items[i];
         bool? task = list.Tasks[i];
         Block? first = item.Count > 0 ? item[0] : null;
         content.ListItem(
            task switch { null => markers[i], true => "☑", false => "☐" },
            system,
            c =>
            {
               // An empty item gets one line of space so its marker has something to stand beside.
               if (item.Count == 0)
               {
                  c.Space(options.FontSize * options.LineHeight);
               }
               Write(c, item, color, list.Tight);
            },
            indent: indent,
            size: options.FontSize,
            lineHeight: options.LineHeight,
            color: color ?? DeviceGray.Black,
            firstOnPage: i == 0,
            marker: m => m.Shaped(Keep(first), FirstBaseline(first), task,
               first is HeadingBlock or CodeBlock or TableBlock or HtmlBlock { Preformatted: true }));
      }
   }

   /// <summary>
   /// Measures the space a list's markers need. A measured indent keeps a
   /// multi-digit marker from running into its text, where a fixed one would.
   /// </summary>
   internal static double ListIndent(
      IReadOnlyList<string> markers,
      MarkdownLayoutOptions options)
   {
      if (markers.Count == 0)
      {
         return options.ListIndent;
      }

      PdfStandardFontMetrics metrics = PdfStandardFontMetrics.For(PdfStandardFont.Helvetica);
      double widest = markers.Max(m => metrics.MeasureText(m.AsSpan(), options.FontSize));
      // With font size 10 and a widest marker of 15 pt: ceiling(16.5 + 5 + 1) = 23, unless the
      // configured indent is larger.
      return Math.Max(options.ListIndent, Math.Ceiling(widest * 1.1 + options.FontSize * 0.5 + 1));
   }

   /// <summary>
   /// What a list item's first block needs to stand up to being cut.
   /// </summary>
   private double Keep(Block? first)
   {
      // These heights mirror WriteCode and WriteTable: 1.3 is the code line height, and
      // TableScale, ContentBuilderLineHeight and the pads are the same constants, so a change
      // there must be made here too. With font size 10 and code scale 0.9, a 30-line block keeps
      // 24 × 9 × 1.3 + 12 = 292.8 pt; a table keeps 2 × (11.25 + 6) = 34.5 pt.
      switch (first)
      {
         case CodeBlock code:
            // the first box, padding on both ends
            return Math.Min(code.Text.Split('\n').Length, CodeLinesPerBox) * options.FontSize * options.CodeScale * 1.3
               + CodePadding * 2;
         case TableBlock:
            // the header row repeats at the top of every page a table spans,
            // so the two rows a split has to leave apiece are what matter
            return 2 * (options.FontSize * TableScale * ContentBuilderLineHeight + TablePadY * 2);
      }

      return 0;
   }

   /// <summary>
   /// Where a block's first baseline sits within its measured height, for an
   /// item's number to be laid level with it.
   /// </summary>
   private double? FirstBaseline(Block? first)
   {
      switch (first)
      {
         case HeadingBlock heading:
            // HeadingSize must stay in step with the sizes the content gives each heading level,
            // or the number sits off the heading's baseline.
            return HeadingSize(heading.Level) * 0.8
               + Baseline(PdfStandardFont.HelveticaBold, HeadingSize(heading.Level), 1.2);
         case CodeBlock:
            return CodePadding + Baseline(
               PdfStandardFont.Courier,
               options.FontSize * options.CodeScale,
               1.3);
         case TableBlock:
            return TablePadY + Baseline(
               PdfStandardFont.HelveticaBold,
               options.FontSize * TableScale,
               ContentBuilderLineHeight);
         case HtmlBlock { Preformatted: true }:
            return Baseline(
               PdfStandardFont.Courier,
               options.FontSize * options.CodeScale,
               options.LineHeight);
         default:
            return null;
      }
   }

   /// <summary>
   /// The font size of a heading level, as the content uses them.
   /// </summary>
   private static double HeadingSize(int level) => level switch
   {
      1 => 22,
      2 => 16,
      3 => 13,
      4 => 11.5,
      5 => 10.5,
      _ => 10,
   };

   /// <summary>
   /// Where a font's first baseline sits within one line of the given leading,
   /// measured the way the content measures it.
   /// </summary>
   private static double Baseline(PdfStandardFont font, double size, double lineHeight)
   {
      PdfStandardFontMetrics metrics = PdfStandardFontMetrics.For(font);
      double ascent = metrics.Ascent * size / 1000;
      double descent = -metrics.Descent * size / 1000;
      // Half of the leading beyond ascent plus descent goes above the ascent. With size 10, line
      // height 1.2, ascent 700 and descent −200 units: (12 − 9) / 2 + 7 = 8.5 pt.
      return (size * lineHeight - (ascent + descent)) / 2 + ascent;
   }

   /// <summary>
   /// Writes a fenced code block as boxes of at most <see cref="CodeLinesPerBox"/>
   /// lines, each kept together. One box for the whole block cannot be too tall
   /// for a page, and one per line would spend its padding on every short line.
   /// </summary>
   private void WriteCode(IContent content, string code)
   {
      string[] lines = code.Split('\n');
      double size = options.FontSize * options.CodeScale;

      for (int i = 0; i < lines.Length; i += CodeLinesPerBox)
      {
         string text = string.Join('\n', lines.Skip(i).Take(CodeLinesPerBox));
         // Only the last box gets the block gap, so the boxes of one block sit flush. Fifty lines
         // make boxes of 24, 24 and 2.
         bool last = i + CodeLinesPerBox >= lines.Length;
         RichText runs = new(0, 1);
         // An empty box is given a space so it still has one line's height.
         runs.AppendFormatted(Layout.Rich.Styled(text.Length == 0 ? " " : text).Font("Courier"));
         content.KeepTogether(
            k => k.Box(
               c => c.Text(runs, size, lineHeight: 1.3),
               padding: CodePadding,
               fill: options.CodeBackground,
               spaceAfter: last ? options.BlockSpacing : 0));
      }
   }

   /// <summary>
   /// Writes a table with the numeric padding used by the Markdown writer: a
   /// 3&#160;pt vertical inset so the content layer's generous cell padding
   /// does not double up with the row's own leading.
   /// </summary>
   private void WriteTable(IContent content, TableBlock table)
   {
      double size = options.FontSize * TableScale;
      // The alignment row fixes the column count; Cells drops extra cells and fills missing ones
      // with empties.
      int columns = table.Alignments.Length;
      string tracks = string.Join(' ', Enumerable.Repeat("auto", columns));
      content.Table(
         t =>
         {
            t.Columns(tracks)
               .Padding(TablePadX, TablePadY)
               .Lines(TableLines.Head | TableLines.Rows, options.RuleColor, 0.5);
            for (int i = 0; i < columns; i++)
            {
               // Columns are numbered from 1 here; any alignment but 'c' or 'r' is left.
               t.Align(i + 1, table.Alignments[i] switch { 'c' => Align.Center, 'r' => Align.Right, _ => Align.Left });
            }

            t.Head(r => Cells(r, table.Header, columns, size, bold: true));
            foreach (string[] row in table.Rows)
            {
               t.Row(r => Cells(r, row, columns, size));
            }
         },
         spaceAfter: options.BlockSpacing);
   }

   private void Cells(IRow row, string[] cells, int columns, double size, bool? bold = null)
   {
      for (int i = 0; i < columns; i++)
      {
         if (i < cells.Length && cells[i].Length > 0)
         {
            row.Text(Rich(cells[i]), size: size, bold: bold);
         }
         else
         {
            row.Empty();
         }
      }
   }

   /// <summary>
   /// A single-style rich text made from plain text.
   /// </summary>
   private static RichText Plain(string text, bool monospace)
   {
      RichText result = new(0, 1);
      TextSpan run = Layout.Rich.Styled(text);
      result.AppendFormatted(monospace ? run.Font("Courier") : run);
      return result;
   }

   /// <summary>
   /// The image a paragraph consists of, from the configured file provider, and
   /// its alternative text. Only a paragraph that is nothing but one image
   /// reference is an image: inline images are text and are drawn with it.
   /// </summary>
   private ValueTuple<MarkdownImage, string>? LoadImage(string markdown)
   {
      // A cheap check before parsing: an image paragraph must begin with '!'.
      if (!markdown.AsSpan().TrimStart().StartsWith("!", StringComparison.Ordinal))
      {
         return null;
      }

      List<InlineRun> runs = InlineParser.Parse(markdown, references);
      int first = runs.FindIndex(r => !IsBlank(r));
      int last = runs.FindLastIndex(r => !IsBlank(r));
      // More than one "![" means more than one image, and the paragraph stays text.
      if (first < 0 || markdown.AsSpan().IndexOf("![", StringComparison.Ordinal) != markdown.AsSpan().LastIndexOf("![", StringComparison.Ordinal))
      {
         return null;
      }

      runs = runs.GetRange(first, last - first + 1);
      // Every remaining run must belong to the one image; styled alt text can split an image into
      // several runs sharing a URL.
      if (runs.Any(r => !r.Style.HasFlag(InlineStyle.Image) || r.Url != runs[0].Url)
          || runs[0].Url is not { Length: > 0 } url)
      {
         return null;
      }

      string reference;
      // A reference the resolver rejects leaves the paragraph as text.
      try
      {
         reference = PdfFileReference.Resolve(url, options.BaseReference);
      }
      catch (ArgumentException)
      {
         return null;
      }

      // Failed reads are cached as null too, so a repeated reference is read and charged at most
      // once.
      if (!_images.TryGetValue(reference, out MarkdownImage? image))
      {
         image = Read(reference);
         _images[reference] = image;
      }

      return image is null
         ? null
         : (image, string.Concat(runs.Select(r => r.Text)).Trim());
   }

   private static bool IsBlank(InlineRun run)
      => run.Style == InlineStyle.None && string.IsNullOrWhiteSpace(run.Text);

   /// <summary>
   /// Reads and decodes an image, without going over the per-document budget or
   /// over what the project's file reader allows.
   /// </summary>
   private MarkdownImage? Read(string reference)
   {
      long budget = options.MaxImageBytes - _imageBytes;
      if (budget <= 0)
      {
         return null;
      }

      try
      {
         // FileProvider is non-null here: the only caller checks it before reaching this.
         PdfFileData? data = options.FileProvider!.Read(reference);
         // Size and format are checked before decoding, so an oversized or unknown file is never
         // decoded.
         if (data is null
             || data.Data.Length > budget
             || PdfImages.DetectFormat(data.Data.Span) == ImageFormat.Unknown)
         {
            return null;
         }

         // The decoder is capped at the remaining budget, or at its own default if that is lower.
         PdfImageOptions decode = PdfImageOptions.Default with
         {
            MaxDecodedBytes = Math.Min(budget, PdfImageOptions.Default.MaxDecodedBytes),
         };
         // Only the first frame of a multi-frame image is used.
         ImageFrame frame = PdfImages.Decode(data.Data, all: false, options: decode)[0];
         // The larger of the encoded and decoded sizes is charged, and only on success, so a
         // rejected image costs nothing from the budget.
         long cost = Math.Max(data.Data.Length, DecodedSize(frame));
         if (cost > budget)
         {
            return null;
         }

         _imageBytes += cost;
         return new MarkdownImage(frame);
      }
      catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException
         or ArgumentException or UnauthorizedAccessException)
      {
         return null;
      }
   }

   /// <summary>
   /// The decoded size of a frame, to the same measure the image library uses
   /// before it decodes (the alpha plane is part of the image's footprint).
   /// </summary>
   private static long DecodedSize(ImageFrame frame)
   {
      // Formats other than RGB and CMYK count as one channel.
      int channels = frame.Format switch
      {
         ImagePixelFormat.Rgb => 3,
         ImagePixelFormat.Cmyk => 4,
         _ => 1,
      };
      // Bits are rounded up to whole bytes: a 100 × 50 RGB image at 8 bits is 15 000 bytes plus
      // its alpha plane. The long cast keeps large dimensions from overflowing int.
      return ((long)frame.Width * frame.Height * channels * frame.BitsPerComponent + 7) / 8
         + frame.Alpha.Length;
   }

   /// <summary>
   /// A single-block paragraph as rich text, for the content layer.
   /// </summary>
   internal RichText Rich(string markdown)
   {
      List<InlineRun> runs = InlineParser.Parse(markdown, references);
      RichText result = new(0, runs.Count);
      foreach (InlineRun run in runs)
      {
         result.AppendFormatted(Span(run));
      }

      return result;
   }

   /// <summary>
   /// The target of a link the reader may open, or <see langword="null"/> for a
   /// target that must stay text. Only the schemes an ordinary reader opens are
   /// links; a document saying <c>javascript:</c> gives no license to open it.
   /// </summary>
   internal static string? LinkTarget(string? url)
   {
      if (string.IsNullOrWhiteSpace(url))
      {
         return null;
      }

      int colon = url.IndexOf(':', StringComparison.Ordinal);
      // No colon, or one in first place, means no scheme: relative paths and "#" fragments stay
      // text here, and Span handles fragments itself.
      if (colon <= 0)
      {
         return null;
      }

      string scheme = url[..colon];
      // The scheme is matched without regard to case, so "HTTPS:" also passes.
      return scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
         || scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
         || scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase)
         || scheme.Equals("tel", StringComparison.OrdinalIgnoreCase)
         || scheme.Equals("ftp", StringComparison.OrdinalIgnoreCase)
            ? url.Trim()
            : null;
   }

   /// <summary>
   /// The content of a footnote, with the footnote markers themselves removed:
   /// a note does not point at further notes, and the definition funds of them,
   /// while the reference it starts from has none of its own.
   /// </summary>
   private RichText FootnoteText(string key, string label)
   {
      // A footnote's text is held in the reference's Url field; an unknown key or a blank note
      // shows just the label.
      if (!references.TryGetValue(key, out var footnote))
      {
         return Layout.Rich.Styled(label);
      }

      List<InlineRun> content = InlineParser.Parse(footnote.Url, references)
                                             .Where(r => !r.Style.HasFlag(InlineStyle.Footnote))
                                             .ToList();
      if (string.Concat(content.Select(r => r.Text)).Trim().Length == 0)
      {
         return Layout.Rich.Styled(label);
      }

      RichText result = new(0, content.Count);
      for (int i = 0; i < content.Count; i++)
      {
         InlineRun run = content[i];
         // Newlines become spaces and only the outer ends are trimmed, so spacing between runs
         // stays.
         string text = run.Text.Replace('\n', ' ');
         text = i == 0 ? text.TrimStart() : text;
         text = i == content.Count - 1 ? text.TrimEnd() : text;
         InlineRun trimmed = run;
         trimmed.Text = text;
         result.AppendFormatted(Span(trimmed));
      }

      return result;
   }

   /// <summary>
   /// A span for an inline run.
   /// </summary>
   internal TextSpan Span(InlineRun run)
   {
      InlineStyle style = run.Style;
      // Notes are cached by key without regard to case, so keys differing only in case share one
      // note.
      if (style.HasFlag(InlineStyle.Footnote))
      {
         // the same key is often used twice; both refer to one note
         if (!_footnotes.TryGetValue(run.Url!, out TextSpan note))
         {
            note = Layout.Rich.Footnote(FootnoteText(run.Url!, run.Text));
            _footnotes.Add(run.Url!, note);
         }

         return note;
      }

      // An inline image shows as its alt text in brackets, italic, and never as a link.
      string text = style.HasFlag(InlineStyle.Image) ? "[" + run.Text + "]" : run.Text;
      string weight = string.Join(' ', new[]
      {
         style.HasFlag(InlineStyle.Strong) ? "strong" : null,
         style.HasFlag(InlineStyle.Emphasis) ? "em" : null,
      }.OfType<string>());
      TextSpan result = Layout.Rich.Styled(text, weight.Length == 0 ? null : weight);
      if (style.HasFlag(InlineStyle.Code))
      {
         result = result.Font("Courier");
      }

      if (style.HasFlag(InlineStyle.Strike))
      {
         result = result.Strike();
      }

      if (style.HasFlag(InlineStyle.Link) && !style.HasFlag(InlineStyle.Image))
      {
         string? title = string.IsNullOrWhiteSpace(run.Title) ? null : run.Title;
         // A link is underlined and coloured even when its target is refused, so it still reads as
         // a link without being one.
         result = result.Underline().Color(options.LinkColor);
         if (LinkTarget(run.Url) is { } target)
         {
            result = result.Link(target, title);
         }
         else if (run.Url is { Length: > 0 } anchor
                  && anchor[0] == '#'
                  && _slugs.Contains(anchor[1..]))
         {
            // a table of contents points at the heading it names
            result = result.LinkTo(anchor[1..], title);
         }
      }

      return style.HasFlag(InlineStyle.Image) ? result.Italic() : result;
   }
}
