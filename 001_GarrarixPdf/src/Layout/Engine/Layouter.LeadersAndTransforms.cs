/*
 * Lays out several kinds of block content: index lists, leader entries with a right-aligned page
 * number and dot leaders, tables (optionally stretched to a minimum height), transformed groups
 * and vertical-writing paragraphs. Every method writes drawn items into _region.Items and advances
 * the shared vertical cursor _y, breaking to a new region where the host allows it. Transform
 * fragments share that item list: OpenTransform records where a fragment's items begin, the Placed
 * and Spaced helpers track its vertical extent, and CloseTransform cuts those items out and
 * replaces them with one transformed group. ReopenTransforms resets open fragments so they can
 * collect items again.
 */
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Text;
using System.Linq;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
   /// <summary>
   /// Emits index nodes in the order of structure.IndexTerms. A group heading is added whenever the
   /// group changes, and each key becomes a leader entry whose page text is a field. For keys
   /// (Apple,null), (Apple,red), the first emits the group heading and an "Apple" leader, and the
   /// second emits only an indented "red" leader because previousTerm is already "Apple".
   /// </summary>
   private static void AddIndex(DocumentStructure structure, FieldSnapshot previous, TocSpec spec, List<Node> nodes)
   {
      string previousGroup = null, previousTerm = null;
      foreach (IndexKey key in structure.IndexTerms)
      {
         // With a previous snapshot, terms that had no recorded pages in it are left out. Without
         // one, every term is laid out.
         if (previous is not null && !previous.IndexPages.ContainsKey(key)) continue;

         string group = DocumentStructure.IndexGroup(key.Term);
         if (!string.Equals(group, previousGroup, StringComparison.Ordinal))
         {
            previousGroup = group;
            nodes.Add(new TextNode([new TextSpan(group)], new StyleRequest("index-letter"), "Text")
            {
               Structure = new StructureHint(new StructureStep("LI", ("index-group", group)),
                  new StructureStep("Lbl", ("index-letter", group)))
            });
         }

         // A sub-entry whose parent term has not just appeared gets a standalone term line first.
         // previousTerm is then updated for every key, so the term line appears once per run of
         // sub-entries.
         if (key.Sub is not null && !string.Equals(previousTerm, key.Term, StringComparison.Ordinal))
            nodes.Add(new TextNode([new TextSpan(key.Term)], new StyleRequest("index-entry"), "Text")
            {
               Structure = IndexEntry(group, (key.Term, (string)null, "term"))
            });
         previousTerm = key.Term;

         // The page span starts with empty text and carries an IndexPages field bound to the whole
         // key, sub-entry included.
         TextSpan pageField = new(string.Empty, field: new FieldSpec(FieldKind.IndexPages, "IndexPages('" + key.Term + "')")
         {
            Term = key
         });
         // Sub-entries are indented by LevelIndent and top-level terms by 0. Both use no hang and
         // follow the spec's leader setting.
         nodes.Add(new LeaderNode(string.Empty, [new TextSpan(key.Sub ?? key.Term)], pageField, new StyleRequest("index-entry"),
            key.Sub is null ? 0 : LevelIndent, 0, spec.Leaders) { Structure = IndexEntry(group, key) });
      }
   }

   /// <summary>
   /// Builds the tag path LI &gt; LBody &gt; L &gt; LI &gt; LBody. The outer two steps are keyed by
   /// the group letter, so entries of one group share them, and the inner steps are keyed by the
   /// entry.
   /// </summary>
   private static StructureHint IndexEntry(string letter, object entry) => new(
      new StructureStep("LI", ("index-group", letter)),
      new StructureStep("LBody", ("index-body", letter)),
      new StructureStep("L", ("index-entries", letter)), new StructureStep("LI", ("index-entry", entry)),
      new StructureStep("LBody", ("index-entry-body", entry)));

   private sealed record GroupRun(IReadOnlyList<Node> Nodes, int Start, int End, double Width, double[] Lines);
   private sealed record KeptGroup(IReadOnlyList<Node> Nodes, int Start, int End, Region Region, double Bottom);

   private sealed partial record LeadBlock
   {
      private readonly Node _node;
      private readonly double _height;
   }

   /// <summary>
   /// The title is measured in the space left after the indent, the hang and a page-number column.
   /// It is drawn as a group, an optional number sits at the left on the first baseline, and the
   /// page text is right-aligned on the last baseline with dot leaders in between.
   /// </summary>
   private void LayLeader(LeaderNode node)
   {
      TextContext textContext = _region.Page.Text;
      StyleProps props = textContext.Styles.Resolve(node.Style, this.Path);
      TextStyle baseStyle = _style.Apply(props);
      props = Relative(props, baseStyle.Size);
      List<StyledRun> pageRuns = Typesetter.Runs([node.Page], baseStyle, textContext, _region.Page, this.Path);
      string pageText = string.Concat(pageRuns.Select(r => r.Text));
      TextStyle pageStyle = pageRuns.Count > 0 ? pageRuns[0].Style : baseStyle;
      double pageWidth = Typesetter.Line(pageText, pageStyle).Width;
      // The page column is at least as wide as "000", so short page numbers still reserve the same
      // title width.
      double column = Math.Max(pageWidth, Typesetter.Width("000", pageStyle));

      StructNode parent = TagScope.Current;
      // Reference and label tagging happens only when the current tag is a TOCI entry, and only
      // then is the entry's Ref set to the link target.
      StructNode entry = parent is { Role: "TOCI" } ? parent : null;
      if (entry is not null && node.Entry is { } link) entry.Ref = link.Node;
      using TagScope.Restore _ = entry is null ? default : TagScope.EnterChild("reference", "Reference");
      using TagScope.Restore _link = node.Link is null ? default : TagScope.EnterChild(node, "Link");

      AddSpace(props.SpaceBefore ?? 0);
      PlaceBlock(width =>
      {
         // Example: width 400, indent 20, hang 10, column 18 leaves 400-20-10-18-8 = 344 for the
         // title. The Max keeps the measuring width at least 1.
         double measureWidth = Math.Max(1, width - node.Indent - node.Hang - column - 8);
         Measured measured = Measure(new Node[] { new TextNode(node.Title, StyleRequest.None, "Text") { NoTag = true } },
            measureWidth, double.PositiveInfinity, _region.Page, _path, null, baseStyle);
         return (measured.Height, width, measured);
      }, (rect, measured) =>
      {
         double left = rect.X + node.Indent;
         List<TextLine> titleLines = measured.Items.OfType<TextLine>().ToList();
         // When the title yields no lines, both baselines fall back to the ascent of an empty line
         // in the base style, and titleEnd is 0.
         double fallback = Typesetter.EmptyLine(baseStyle).Ascent;
         double firstBaseline = titleLines.Count > 0 ? titleLines[0].Baseline : fallback;
         double lastBaseline = titleLines.Count > 0 ? titleLines[^1].Baseline : fallback;
         // titleEnd is measured from the title group's origin, which is why the leader start below
         // adds left + node.Hang to it.
         double titleEnd = titleLines.Count > 0 ? titleLines[^1].X + titleLines[^1].Width : 0;
         if (node.Number.Length > 0)
         {
            ComposedLine numberRun = Typesetter.Line(node.Number, baseStyle);
            var number = new TextLine(left, rect.Y + firstBaseline, numberRun.Runs, numberRun.Width);
            if (entry is not null) number.Tag = entry.Child("label", "Lbl");
            _region.Items.Add(number);
         }
         _region.Items.Add(new Group(measured.Items, left + node.Hang, rect.Y));

         // The page text ends exactly at the right edge of the rectangle, on the baseline of the
         // last title line.
         double pageRight = rect.Right - pageWidth, pageY = rect.Y + lastBaseline;
         if (pageText.Length > 0)
         {
            ComposedLine pageRun = Typesetter.Line(pageText, pageStyle);
            _region.Items.Add(new TextLine(pageRight, pageY, pageRun.Runs, pageRun.Width));
         }
         if (node.Leaders && pageText.Length > 0)
         {
            // Leaders are only drawn when there is page text for them to lead to.
            double dot = Typesetter.Width(". ", baseStyle), space = Typesetter.Width(" ", baseStyle);
            double dotsLeft = left + node.Hang + titleEnd + 4;
            // Leader starts snap to multiples of the ". " width counted from rect.X, so dots line
            // up across entries. Example: rect.X 50, dotsLeft 123, dot 5 gives 50 + ceil(73/5)*5 =
            // 125.
            double dots = rect.X + Math.Ceiling((dotsLeft - rect.X) / dot) * dot;
            // The added space makes room for the last dot, which has no trailing space. Example:
            // pageRight 300, dots 125, space 2.5, dot 5 gives floor(173.5/5) = 34 dots. The count
            // is clamped to 0..1000, and is 0 when dot width is 0.
            int count = (int)Math.Clamp(dot > 0 ? Math.Floor((pageRight - 4 - dots + space) / dot) : 0, 0, 1000);
            if (count > 0)
            {
               ComposedLine leaderRun = Typesetter.Line(string.Join(' ', Enumerable.Repeat('.', count)), baseStyle);
               // Leader dots are tagged as decoration, keeping them out of the entry's text
               // structure.
               _region.Items.Add(new TextLine(dots, pageY, leaderRun.Runs, leaderRun.Width) { Tag = TagScope.Decoration });
            }
         }
         if (node.Link is { } target) _region.Items.Add(new LinkMark(rect, target));
         // Commit runs after all items for the entry have been added.
         Commit(measured);
      });
      AddSpace(props.SpaceAfter ?? 0);
   }

   private void LayTable(TableNode node)
   {
      PreparedTable table = node.Prepare(this.Path);
      // Table lengths resolve against the width between the current indent and the right inset,
      // never negative.
      node.Spec.ResolveLengths(Math.Max(0, _region.Width - _indent - _rightInset), _style.Size);
      AddSpace(node.Spec.SpaceBefore);
      // A table with no rows in any part adds only its spacing before and after.
      if (table.Head.RowCount + table.Body.RowCount + table.Foot.RowCount > 0)
      {
         var run = new TableRun(this, node.Spec, table)
         {
            Cells = TableStructure(table, node.Spec.RowHeaders),
            Named = node.Refs is { Count: > 0 }
         };
         // A box-filling table targets the larger of its minimum height and _fillHeight. Any other
         // table targets its minimum height.
         double target = node.Spec.FillsBox ? Math.Max(node.Spec.MinHeight, _fillHeight) : node.Spec.MinHeight;
         // The stretched layout is used only for grid tables with a positive target height.
         if (node.Spec.IsGrid && target > 0) LayAlignedGrid(node.Spec, target, table, run);
         else run.Run();
      }
      AddSpace(node.Spec.SpaceAfter);
   }

   private void LayAlignedGrid(TableSpec spec, double minHeight, PreparedTable table, TableRun run)
   {
      // An aligned table occupies at least the minimum height. Row heights are
      // unchanged; only leading and surplus track spacing are added.
      double columnHeight = run.BodyHeight();
      double additional = minHeight - columnHeight;
      // A table whose natural height already reaches the target is run unchanged.
      if (additional <= Epsilon) { run.Run(); return; }

      // Breaks first when the target height overflows this region but would fit in an empty one,
      // unless the page is already empty or the host cannot break.
      if (_y + minHeight > _region.Bottom + Epsilon && _host.CanBreak
         && !IsEmptyPage && minHeight <= _region.Bottom - _region.Top + Epsilon) NextRegion(null);

      int tracks = table.Body.RowCount;
      (double before, double each) = Tracks.Distribute(spec.Align, additional, tracks);
      double savedVertical = spec.GapY;
      spec.GapY = savedVertical + each;
      // GapY is widened only while the rows run, and the finally block restores it even if the run
      // throws.
      try { _y += before; run.Run(); }
      finally { spec.GapY = savedVertical; }

      // Spacing after the final row is not a vertical separator; it is added
      // after the table, clamped to the region bottom when breaking.
      double trailing = additional - before - each * Math.Max(0, tracks - 1);
      // In an unbounded region or under a host that cannot break, all trailing space is added.
      // Otherwise _y stops at the region bottom.
      _y = double.IsPositiveInfinity(_region.Bottom) || !_host.CanBreak
         ? _y + trailing : Math.Min(_region.Bottom, _y + trailing);
   }

   /// <summary>
   /// Returns one structure node per placed cell for head, body and foot, or null when the current
   /// tag is not a Table. Sections and rows that already have children are reused rather than added
   /// again.
   /// </summary>
   private static CellTags TableStructure(PreparedTable table, int rowHeaders)
   {
      StructNode[] Section(StructNode element, TablePart part, string section, bool direct, int markHeaders)
      {
         if (part.RowCount == 0) return [];
         // Every THead cell is a column header. Elsewhere, cells in the first rowHeaders columns
         // are row headers and all others are TD.
         bool amendedColumnHeader = section == "THead";
         StructNode[] result = new StructNode[part.Cells.Length];
         StructNode section0 = element.Child(part, section);
         // An existing section is reused rather than rebuilt.
         bool create = section0.ChildCount == 0;
         for (int r = 0; r < part.RowCount; r++)
         {
            StructNode row = create ? section0.Add(new RowKey(part, r), "TR") : section0.Child(new RowKey(part, r), "TR");
            // A row is also filled fresh when it exists but has no children yet.
            bool newRow = create || row.ChildCount == 0;
            // CellStart holds offsets, so row r owns cells CellStart[r] up to CellStart[r+1]-1.
            for (int i = part.CellStart[r]; i < part.CellStart[r + 1]; i++)
            {
               PlacedCell cell = part.Cells[i];
               string scope = amendedColumnHeader ? "Column" : cell.Column < markHeaders ? "Row" : null;
               StructNode node = newRow
                  ? row.Add(cell.Cell, scope is null ? "TD" : "TH") : row.Child(cell.Cell, scope is null ? "TD" : "TH");
               node.ColSpan = cell.Span;
               node.RowSpan = cell.RowSpan;
               node.Scope = scope;
               // A cell holds paragraph text directly only when the table does not tag cell
               // paragraphs and its content is one plain text node.
               node.HoldsParagraphText = direct && IsPlainParagraph(cell.Cell.Content);
               result[i] = node;
            }
         }
         return result;
      }
      StructNode table0 = TagScope.Current;
      if (table0?.Role != "Table") return null;
      // Cells hold text directly unless the table's index explicitly asks for cell paragraphs.
      bool direct0 = table0.Index is not { CellParagraphs: true };
      return new CellTags(table.Head, Section(table0, table.Head, "THead", direct0, rowHeaders), table.Body,
         Section(table0, table.Body, "TBody", direct0, rowHeaders), table.Foot,
         Section(table0, table.Foot, "TFoot", direct0, rowHeaders));
   }

   /// <summary>
   /// Matches exactly one TextNode that is not a heading, has no caption or alt text, and is
   /// neither an artifact nor untagged.
   /// </summary>
   private static bool IsPlainParagraph(IReadOnlyList<Node> content) => content is [
      TextNode { HeadingLevel: 0, Caption: null, AltText: null, IsArtifact: false, NoTag: false }];

   private TransformFragment OpenTransform(Node node)
   {
      // Only nodes painted as a group get a fragment. Place and relative nodes are excluded.
      if (!node.PaintsAsGroup || node is PlaceNode or RelativeNode) return null;
      var fragment = new TransformFragment(node)
      {
         Start = _region.Items.Count, Top = _y, Left = _region.Left + _indent, Right = _region.Right - _rightInset
      };
      (_transforms ??= []).Add(fragment);
      return fragment;
   }
   private void CloseTransform(TransformFragment fragment)
   {
      List<Drawn> items = _region.Items;
      // A fragment that drew nothing adds no group.
      if (fragment.Start >= items.Count) return;
      List<Drawn> content = items.GetRange(fragment.Start, items.Count - fragment.Start);
      items.RemoveRange(fragment.Start, content.Count);
      // Without content, the box bottom is the current y clamped to the region bottom. With
      // content, it is the y recorded after the last placement.
      double bottom = fragment.HasContent ? fragment.Bottom : Math.Min(_y, _region.Bottom);
      var box = new Rect(fragment.Left, fragment.Top, Math.Max(0, fragment.Right - fragment.Left), Math.Max(0, bottom - fragment.Top));
      // The removed items are replaced by one group appended at the end, so an enclosing fragment
      // closed later takes in the whole group.
      items.Add(Transformed(content, fragment.Node, box));
   }
   /// <summary>
   /// Fragments close newest first, so inner groups are wrapped before their outer ones. The list
   /// itself is kept, so ReopenTransforms can reuse it.
   /// </summary>
   private void CloseTransforms() { if (_transforms is not null) foreach (TransformFragment fragment in Enumerable.Reverse(_transforms)) CloseTransform(fragment); }
   private void EndTransform(TransformFragment fragment) { _transforms.Remove(fragment); CloseTransform(fragment); }
   private void PlacedInTransforms()
   { if (_transforms is not null) foreach (TransformFragment fragment in _transforms) { fragment.HasContent = true; fragment.Bottom = _y; } }
   private void SpacedInTransforms()
   { if (_transforms is not null) foreach (TransformFragment fragment in _transforms) if (!fragment.HasContent) fragment.Top = _y; }
   private void ReopenTransforms()
   {
      if (_transforms is null) return;
      foreach (TransformFragment fragment in _transforms)
      {
         // Each fragment restarts at the current item count and y, with no content yet.
         fragment.Start = _region.Items.Count; fragment.Top = _y; fragment.HasContent = false;
      }
   }
   /// <summary>
   /// The group sits at offset 0,0 because its items keep their own positions. The node's
   /// transform, scene, opacity and layer travel with the box.
   /// </summary>
   internal static Group Transformed(List<Drawn> items, Node node, Rect box) => new(items, 0, 0)
   {
      Transform = node.Transform, Scene = node.Scene, Box = box, Opacity = node.PaintOpacity, Layer = node.Layer
   };

   private void LayVertical(List<StyledRun> runs, TextStyle paragraph)
   {
      VerticalParagraph prepared = VerticalTypesetter.Prepare(runs, paragraph, _markers);
      bool leftToRight = paragraph.WritingMode == WritingMode.VerticalLeftToRight;
      Align align = paragraph.Align.GetValueOrDefault();
      int start = 0;
      bool laidAny = false;
      // Each pass places as many columns as fit in the current region. The !laidAny test forces
      // one pass, so empty text still produces a column.
      while (start < prepared.Text.Length || !laidAny)
      {
         Step();
         double fullExtent = _region.Page.Page.BodyArea.Height;
         double naturalLength = VerticalTypesetter.NaturalLength(prepared, start, Math.Max(fullExtent, paragraph.Size * 6), _firstIndent, _restIndent);
         double available = double.IsPositiveInfinity(_region.Bottom) ? fullExtent : _region.Bottom - _y;
         // Box length is the climbing axis; break when this region cannot
         // accommodate at least six em of it before moving on.
         double minimumCapacity = Math.Min(naturalLength, paragraph.Size * 6);
         // With a size of 10 the region must offer min(naturalLength, 60). A break happens only if
         // the host can break and the page is not empty, and the loop then retries on the new
         // page.
         if (available + Epsilon < minimumCapacity && _host.CanBreak && !IsEmptyPage) { LeavePage(); continue; }
         double extent = Math.Max(Math.Min(available, fullExtent), Math.Max(minimumCapacity, paragraph.Size));
         (_, double columnAxis) = FreeInterval(_y, _y + Math.Min(extent, naturalLength));
         // The number of columns that fit is the free horizontal room divided by the base pitch,
         // never less than 1. A line limit lowers it further.
         int columnsFit = Math.Max(1, (int)Math.Floor((columnAxis + Epsilon) / prepared.BasePitch));
         if (_maxLines is { } stateLimit) columnsFit = Math.Max(1, Math.Min(columnsFit, stateLimit - _paragraphLines));
         List<VerticalColumn> available0 = VerticalTypesetter.Columns(prepared, start, extent, columnsFit, _firstIndent, _restIndent);
         int count = 0;
         double fitted = 0;
         // Columns are taken while their summed pitch fits the free room. The first column is
         // always taken.
         while (count < available0.Count && (count == 0 || fitted + available0[count].Pitch <= columnAxis + Epsilon))
         { fitted += available0[count].Pitch; count++; }
         List<VerticalColumn> columns = available0.Take(count).ToList();
         // Ellipsis applies when this pass reaches the line limit and non-space text remains after
         // the last column.
         bool ellipsized = _maxLines is { } limit && _paragraphLines + columns.Count >= limit
            && HasTextAfter(prepared.Text, columns[^1].Next);
         if (ellipsized)
            columns[^1] = VerticalTypesetter.Ellipsize(prepared, columns[^1], extent);
         // Only wrapped columns are justified, and an ellipsized last column is skipped.
         if (align == Align.Justify) for (int i = 0; i < columns.Count; i++)
               if (columns[i].Wrapped && (!ellipsized || i != columns.Count - 1))
                  columns[i] = VerticalTypesetter.Justify(columns[i], extent);
         // Any wrapped column makes the block use the full extent. Otherwise its height is the
         // longest column.
         double height = columns.Exists(c => c.Wrapped) ? extent : columns.Max(c => c.Length);
         int end = columns[^1].End;
         List<FieldSpec> pendingNotes = _host.ReservesNotes ? PendingNotes(columns[^1].Next) : null;
         double deferredNote = 0;
         // When no notes are deferred, the pending notes' height plus a gap (10 for the page's
         // first reserved note, otherwise 2) must fit under the block.
         if (pendingNotes is not null && (_region.Page.Page.NotesDeferred is not { Count: > 0 }))
         {
            deferredNote = Footnotes.Height(pendingNotes, _region.Page, _region.Page.Page.BodyArea.Width)
                           + (_region.Page.Page.ReservedNotes.Count == 0 ? 10 : 2);
            if (_y + height > _region.Bottom - deferredNote + Epsilon && !IsEmptyPage && _host.CanBreak)
            { LeavePage(); continue; }
         }
         Region fittedRegion = _region;
         double oldY = _y;
         (double columnOrigin, double regionIndent) = FindSlot(height, MinimumWidth());
         // If FindSlot moved to another region or changed y, the pass restarts so measurements
         // match the new position.
         if (!ReferenceEquals(fittedRegion, _region) || Math.Abs(oldY - _y) > Epsilon) continue;
         if (pendingNotes is not null) TakeNotes(pendingNotes, _region.Page.Page.NotesDeferred is { Count: > 0 } ? new NotePlan(0, null, pendingNotes) : new NotePlan(deferredNote, null, null));
         if (_heading is { } heading) { _region.Items.Add(new HeadingMark(heading.HeadingLevel, _headingTitle ?? (_entry?.Prefix ?? string.Empty) + heading.PlainText, columnOrigin, _y)); _heading = null; }
         if (_entry is { } entry) { _region.Items.Add(new EntryMark(entry, columnOrigin, _y)); _entry = null; }
         // Right-to-left columns start at the right edge of the fitted width and step leftward.
         double origin = leftToRight ? columnOrigin : columnOrigin + fitted;
         foreach (VerticalColumn column in columns)
         {
            if (!leftToRight) origin -= column.Pitch;
            // Center and right alignment shift a column down along the block height. Negative
            // shifts are clamped to 0.
            double shift = align switch { Align.Center => (height - column.Length) / 2, Align.Right => height - column.Length, _ => 0 };
            _region.Items.Add(new VerticalLine(origin + column.Pitch / 2, _y + Math.Max(0, shift), column.Pitch, column.Pieces));
            if (leftToRight) origin += column.Pitch;
         }
         // After an ellipsis, the kept end is the ellipsized column's End rather than the next
         // start.
         PlaceMarkers(end); UsedWidth = Math.Max(UsedWidth, columnOrigin - _region.Left + fitted); _y += height; Placed(); _paragraphLines += columns.Count; _keptEnd = ellipsized ? end : columns[^1].Next;
         start = columns[^1].Next; laidAny = true;
         if (ellipsized) break;
      }
   }

   private static bool HasTextAfter(string text, int from)
   {
      // Returns true on the first character from `from` that is neither a space nor a hard break.
      for (int i = from; i < text.Length; i++) if (text[i] != ' ' && !Typesetter.IsHardBreak(text[i])) return true;
      return false;
   }
}
