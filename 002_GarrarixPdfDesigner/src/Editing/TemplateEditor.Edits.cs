using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The designer's view of the one document the whole application shares.
/// <para>Edits are splices of the source text, not serialisations of it.
/// Everything this class does not touch comes back the way it went in, and
/// what it writes is what the user sees in the source pane.</para></summary>
public sealed partial class TemplateEditor
{
    /// <summary>
    /// Null when the engine accepts the placed elements where they stand.
    /// Otherwise the message of the AXT0103 diagnostic that stands at one of
    /// them.
    /// </summary>
    string EngineRefusal(IEnumerable<AxtElement> placed)
    {
        // The placed elements that are still in the document.
        var spots = placed.Where(e => e.Document is not null)
            .Select(PositionOf).ToList();
        // With no placed element left in the document there is nothing to check, so no parse is
        // done.
        if (spots.Count == 0)
            return null;
        Template template;
        try
        {
            template = new TemplateEngine(new TemplateOptions())
                .Parse(Document.ToString(), "edit.axt");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or NotSupportedException or FormatException)
        {
            // A document that does not parse is not a refusal of the placed elements.
            return null;
        }
        // A diagnostic counts only when it stands on a placed element's line, at its column or the
        // one before it. An AXT0103 anywhere else in the document is not taken as a refusal of
        // these elements.
        var diagnostic = template.Diagnostics.FirstOrDefault(d =>
            d.Code == "AXT0103"
            && spots.Any(s => s.Line == d.Line && (d.Column == s.Column || d.Column == s.Column - 1)));
        return diagnostic?.Message;
    }

    // ------------------------------------------------------------- edits

    /// <summary>
    /// Removes the element at <paramref name="position"/>. The neighbour that
    /// takes its place is the one selection should go to, so that deleting a
    /// block is not the same as deselecting it.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The element is the root element.
    /// </exception>
    public EditResult Delete(SourcePosition position)
    {
        var element = ElementAt(position);
        if (element is null)
            return null;
        if (element.Parent is not AxtElement parent)
            throw new InvalidOperationException("The root element cannot be deleted.");

        // The neighbour is picked before the removal, while the siblings are still reachable. It
        // is the next element, else the previous one, else the parent.
        var next = Sibling(element, forward: true)
            ?? Sibling(element, forward: false)
            ?? parent;

        return Apply($"Delete {element.Name}", position, () =>
        {
            element.Remove();
            return next;
        });
    }

    /// <summary>
    /// Puts a copy of the element into the slot straight after it.
    /// </summary>
    public EditResult Duplicate(SourcePosition position)
    {
        var element = ElementAt(position);
        // The root is not duplicated. This returns null rather than throwing, unlike Delete and
        // Move.
        if (element is null || element.Parent is not AxtElement)
            return null;
        return Insert($"Duplicate {element.Name}", [MarkupOf(element)], position, DropPlacement.After);
    }

    /// <summary>
    /// Moves an element to <paramref name="target"/>'s <paramref name="placement"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The element would move into itself, or it is the root element.
    /// </exception>
    public EditResult Move(SourcePosition position, SourcePosition target, DropPlacement placement)
    {
        var element = ElementAt(position);
        var to = element is null ? null : ElementAt(target);
        if (element is null || to is null || ReferenceEquals(element, to))
            return null;
        if (element.Parent is not AxtElement)
            throw new InvalidOperationException("The root element cannot be moved.");

        // Nothing stands beside the root, so a drop beside it goes inside it.
        if (placement != DropPlacement.Inside && to.Parent is not AxtElement)
            placement = DropPlacement.Inside;
        // The walk starts at the target's parent because the target being the element itself
        // already returned null above.
        for (var above = to.Parent; above is not null; above = above.Parent)
        {
            if (ReferenceEquals(above, element))
                throw new InvalidOperationException("An element cannot move into itself.");
        }

        var unchanged = placement switch
        {
            DropPlacement.Before => Sibling(to, forward: false) is { } before && ReferenceEquals(before, element),
            DropPlacement.After => Sibling(to, forward: true) is { } after && ReferenceEquals(after, element),
            // Already the last thing in it.
            DropPlacement.Inside => ReferenceEquals(element.Parent, to) && to.Elements().LastOrDefault() is { } tail
                && ReferenceEquals(tail, element),
        };
        if (unchanged)
            return null;

        // This cast holds because a drop beside the root was turned into Inside above.
        var intoNewParent = placement == DropPlacement.Inside
            ? to
            : (AxtElement)to.Parent;
        // Only a change of parent is checked against the catalog and the engine. A reorder within
        // the same parent is neither checked nor refused.
        var movedToAnotherParent = !ReferenceEquals(intoNewParent, element.Parent);
        if (movedToAnotherParent)
        {
            string why = RefusalOf(intoNewParent, [element.Name]);
            if (why is not null)
                throw new InvalidOperationException(why);
        }

        return Apply($"Move {element.Name}", position, () =>
        {
            switch (placement)
            {
                case DropPlacement.Before: element.MoveBefore(to); break;
                case DropPlacement.After: element.MoveAfter(to); break;
                default: element.MoveTo(to); break;
            }
            return element;
        }, movedToAnotherParent ? () => EngineRefusal([element]) : null);
    }

    /// <summary>Moves an element one slot up (<c>down</c> false) or down.</summary>
    public EditResult MoveStep(SourcePosition position, bool down)
    {
        var element = ElementAt(position);
        var next = element is null ? null : Sibling(element, down);
        if (element is null || next is null)
            return null;
        // Down places the element after the next element sibling, and up places it before the
        // previous one.
        return Move(position, PositionOf(next), down ? DropPlacement.After : DropPlacement.Before);
    }

    /// <summary>
    /// Whether <see cref="Insert"/> would put something here.
    /// </summary>
    public bool CanInsert(SourcePosition position, DropPlacement placement)
    {
        var element = ElementAt(position);
        if (element is null)
            return false;
        // A drop inside needs the element itself to take blocks, and a drop beside it needs its
        // parent to. The root has no parent, so nothing can go beside it.
        if (placement == DropPlacement.Inside)
            return ElementCatalog.AcceptsBlocks(element.LocalName);
        return element.Parent is AxtElement parent && ElementCatalog.AcceptsBlocks(parent.LocalName);
    }

    /// <summary>Whether <see cref="Wrap"/> can wrap the element here.</summary>
    public bool CanWrap(SourcePosition position)
    {
        var element = ElementAt(position);
        return element is not null
            && element.Parent is AxtElement parent
            && ElementCatalog.AcceptsBlocks(parent.LocalName)
            && ElementCatalog.IsBlock(element.LocalName);
    }

    /// <summary>Whether <see cref="Unwrap"/> can take the container away here.</summary>
    public bool CanUnwrap(SourcePosition position)
    {
        var element = ElementAt(position);
        // Only whitespace text, elements and comments may stand in the container, and there must
        // be at least one child element. That way unwrapping loses no text.
        return element is not null
            && ElementCatalog.IsWrapper(element.LocalName)
            && element.Parent is AxtElement parent
            && ElementCatalog.AcceptsBlocks(parent.LocalName)
            && element.Elements().Any()
            && element.Nodes.All(n => n is not AxtText text || string.IsNullOrWhiteSpace(text.RawText))
            && element.Nodes.All(n => n is AxtElement or AxtText or AxtComment);
    }

    /// <summary>
    /// Puts the element inside <paramref name="container"/>, at its place. The
    /// wrapper takes the element's indentation.
    /// </summary>
    public EditResult Wrap(SourcePosition position, WrapContainer container)
    {
        ArgumentNullException.ThrowIfNull(container);
        var element = ElementAt(position);
        if (element is null)
            return null;
        if (!CanWrap(position))
            throw new InvalidOperationException(
                $"<{element.Name}> cannot be wrapped in a container here.");

        var indent = IndentOf(element);
        var step = IndentStep(element);
        var newline = NewlineOf();
        // The content is first indented one step under the wrapper with bare "\n", and then the
        // whole wrapper is indented to the element's place with the document's newline. For
        // example, with indent "    " and step "  ", a child line "<p>" ends up as "      <p>".
        var content = Reindent(MarkupOf(element), step, "\n");
        var element_ = container.OpenTag + "\n" + step + content + "\n</" + container.Name + ">";
        // The first line gets no indent because the text before the element already carries it,
        // and that text stays.
        var wrapper = AxtElement.Parse(Reindent(element_, indent, newline), Limits);
        return Apply($"Wrap {element.Name} in {container.Name}", position, () =>
        {
            // The wrapper is inserted while the element still marks the slot, and only then is the
            // element removed.
            element.AddBeforeSelf(wrapper);
            element.Remove();
            return wrapper;
        });
    }

    /// <summary>
    /// Takes the container away and puts its content where it stood. Returns
    /// null for an absent element.
    /// </summary>
    public EditResult Unwrap(SourcePosition position)
    {
        var element = ElementAt(position);
        if (element is null)
            return null;
        if (!CanUnwrap(position))
            throw new InvalidOperationException(
                $"<{element.Name}> is not a container that can be taken away here.");

        return Apply($"Unwrap {element.Name}", position, () => UnwrapNow(element));
    }

    /// <summary>
    /// The element's markup as the source has it, with its first line's
    /// indentation taken off the lines after the first.
    /// </summary>
    public static string MarkupOf(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var document = element.Document;
        // The text is cut from the source by span, so the original spelling and spacing are kept.
        // A detached element falls back to ToString.
        return Dedent(document is not null
            ? document.ToString().Substring(element.Span.Start, element.Span.Length)
            : element.ToString(), IndentOf(element));
    }

    // ------------------------------------------------------------ history

    /// <summary>Takes the last step back, and returns it so the caller can say what it undid.</summary>
    public UndoStep Undo()
    {
        if (undo.Count == 0)
            return null;
        var step = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        redo.Add(step);
        // The whole document is reloaded from the stored bytes rather than the edit being
        // reversed.
        Restore(step.Before);
        return new(step.Label, step.SelectionBefore);
    }

    /// <summary>Puts the last undone step back.</summary>
    public UndoStep Redo()
    {
        if (redo.Count == 0)
            return null;
        var step = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        undo.Add(step);
        Restore(step.After);
        return new(step.Label, step.SelectionAfter);
    }

    // ------------------------------------------------------------ internals

    EditResult Apply(string label, SourcePosition? selectionBefore,
        Func<AxtNode> edit, Func<string> check = null)
    {
        // The source bytes before the edit are the snapshot. Any exception from the edit or the
        // check restores them before it is rethrown.
        var before = source;
        AxtNode selection;
        try
        {
            selection = edit();
            // A check that fails throws, and the catch below puts the source back.
            var refusal = check?.Invoke();
            if (refusal is not null)
                throw new InvalidOperationException(refusal);
        }
        catch
        {
            Restore(before);
            throw;
        }
        source = Document.ToUtf8Bytes();
        // The selection is null when the edit returned no element, or one no longer in the
        // document.
        SourcePosition? position = selection is AxtElement element && element.Document is not null
            ? PositionOf(element)
            : null;
        undo.Add(new UndoEntry(label, before, source, selectionBefore, position));
        // Past MaxUndo the oldest step is dropped, so history cannot be undone beyond that point.
        if (undo.Count > MaxUndo)
            undo.RemoveAt(0);
        // A new edit makes the undone steps unreachable.
        redo.Clear();
        return new EditResult(label, position);
    }

    /// <summary>
    /// Ties the last two steps together under <paramref name="label"/> so one
    /// Undo takes the pair back, and returns whether there were the two.
    /// </summary>
    public bool JoinLastSteps(string label)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        if (undo.Count < 2)
            return false;
        var join = undo[^2];
        var rest = undo[^1];
        undo.RemoveRange(undo.Count - 2, 2);
        // The joined step keeps the older step's Before and SelectionBefore, so one Undo goes back
        // past both. The redo list is left alone.
        undo.Add(join with { Label = label, After = rest.After, SelectionAfter = rest.SelectionAfter });
        return true;
    }

    /// <summary>
    /// Records <paramref name="selection"/> as the selection both before and
    /// after the last step, and returns whether there was one.
    /// </summary>
    public bool SetLastStepSelection(SourcePosition? selection)
    {
        if (undo.Count == 0)
            return false;
        var index = undo.Count - 1;
        undo[index] = undo[index] with { SelectionBefore = selection, SelectionAfter = selection };
        return true;
    }

    /// <summary>Folds the previous undo step into the one just made, so a run of typing undoes as one.</summary>
    void MergeLastUndo(string label)
    {
        // Steps merge only when both carry the same label, so a different kind of edit starts a
        // new undo step.
        if (undo.Count < 2 || undo[^1].Label != label || undo[^2].Label != label)
            return;
        var older = undo[^2];
        var newest = undo[^1];
        undo.RemoveRange(undo.Count - 2, 2);
        undo.Add(older with { After = newest.After, SelectionAfter = newest.SelectionAfter });
    }

    void Restore(byte[] bytes)
    {
        var before = Document;
        Document = Load(bytes);
        source = bytes;
        RetagAfterReload(before);
    }

    static AxtDocument Load(byte[] bytes)
    {
        try
        {
            return AxtDocument.Load(bytes, Limits);
        }
        catch (AxtSyntaxException) when (bytes.Length >= 2 && (
            bytes[0] == 0xFF && bytes[1] == 0xFE || bytes[0] == 0xFE && bytes[1] == 0xFF))
        {
            // UTF-16 source, decoded the way the preview decodes it.
            return AxtDocument.Parse(TemplatePreview.Decode(bytes), Limits);
        }
    }

    /// <summary>
    /// A single CRLF anywhere makes new text use CRLF.
    /// </summary>
    string NewlineOf() => Document.ToString().Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

    /// <summary>The first element sibling in a direction, skipping over any text that lies between them.</summary>
    static AxtElement Sibling(AxtElement element, bool forward)
    {
        for (var node = forward ? element.NextSibling : element.PreviousSibling; node is not null;
            node = forward ? node.NextSibling : node.PreviousSibling)
        {
            if (node is AxtElement found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// The whitespace that stands at an element's own start of line, which is
    /// the indentation of the element rather than of the text around it.
    /// </summary>
    static string IndentOf(AxtElement element)
    {
        if (element.PreviousSibling is AxtText text)
        {
            var raw = text.RawText;
            var line = raw.LastIndexOf('\n') + 1;
            var indent = raw[line..];
            // Indentation is only taken from text that holds a newline. "\n    " gives "    ", but
            // "abc" or "  " with no newline gives "", so an element sharing a line with text has
            // none.
            if (line > 0 && indent.All(c => c is '\t' or ' '))
                return indent;
        }
        return string.Empty;
    }

    /// <summary>The indentation of the element's children: its last child's, or one step deeper than its own.</summary>
    static string ChildIndent(AxtElement element) =>
        element.Elements().LastOrDefault() is { } last
            ? IndentOf(last)
            : IndentOf(element) + IndentStep(element);

    static string IndentStep(AxtElement element)
    {
        var indent = IndentOf(element);
        if (element.Parent is AxtElement parent)
        {
            var parentIndent = IndentOf(parent);
            // If the parent is at "  " and the element at "    ", the step is "  ". Otherwise the
            // step falls back to a tab when the element's indent starts with one, and to two
            // spaces when it does not.
            if (indent.Length > parentIndent.Length && indent.StartsWith(parentIndent, StringComparison.Ordinal))
                return indent[parentIndent.Length..];
        }
        return indent.Length > 0 && indent[0] == '\t' ? "\t" : "  ";
    }

    /// <summary>Puts <paramref name="indent"/> before every non-empty line after the first, and joins the lines with <paramref name="newline"/>.</summary>
    static string Reindent(string markup, string indent, string newline)
    {
        var lines = markup.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 1; i < lines.Length; i++)
        {
            // Empty lines are left empty, so no trailing whitespace is added, and the first line
            // is never touched.
            if (lines[i].Length > 0)
                lines[i] = indent + lines[i];
        }
        return string.Join(newline, lines);
    }

    /// <summary>Takes the first <paramref name="indent"/> off every line after the first, so markup copied out carries none of its first line's place in the tree.</summary>
    static string Dedent(string markup, string indent)
    {
        var lines = markup.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 1; i < lines.Length && indent.Length > 0; i++)
        {
            // Lines that do not start with the full indent are left as they are.
            if (lines[i].StartsWith(indent, StringComparison.Ordinal))
                lines[i] = lines[i][indent.Length..];
        }
        return string.Join('\n', lines);
    }

    // ------------------------------------------------------- embedded data

    /// <summary>
    /// The sample data written into the document's data instruction, or null
    /// when there is none.
    /// </summary>
    public string EmbeddedData => ReadEmbeddedData(Document);

    /// <summary>
    /// The same thing for a document that is not the one designed.
    /// </summary>
    public static string ReadEmbeddedData(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // This cheap test avoids parsing documents that cannot hold the instruction.
        if (!text.Contains("<?garrarix-data", StringComparison.Ordinal))
            return null;
        try
        {
            // A leading byte order mark is stripped before the text is parsed.
            return ReadEmbeddedData(AxtDocument.Parse(text.TrimStart('\uFEFF'), Limits));
        }
        catch (FormatException)
        {
            // A document that does not parse has no data to show.
            return null;
        }
    }

    /// <summary>
    /// Replaces the document's data instruction, keeps the rest of it exactly as
    /// it is - whitespace and all - and returns what changed, or null when it had
    /// that already.
    /// </summary>
    /// <param name="json">The pane's data, which may be empty; empty data takes the instruction out.</param>
    public EditResult SetEmbeddedData(string json)
    {
        var current = DataInstruction(Document);

        var unescaped = string.IsNullOrWhiteSpace(json) ? null : Unescape(json);
        // The two sides are the same when both are absent, or both hold equal text after Unescape.
        // Differences only in surrounding whitespace or CRLF against LF are not a change, and
        // whitespace-only input counts as empty.
        var sameness = current is null == (unescaped is null)
            && (unescaped is null || Unescape(current.Data) == unescaped);
        if (sameness)
            return null;

        if (unescaped is null)
        {
            return Apply("Take the sample data out of the template", null, () =>
            {
                // The whitespace line before the instruction is taken out too, so removing it does
                // not leave a blank line.
                if (current.PreviousSibling is AxtText { IsWhitespace: true } empty
                    && empty.RawText.Contains('\n', StringComparison.Ordinal))
                {
                    empty.Remove(keepWhitespace: false);
                }
                current.Remove(keepWhitespace: false);
                return null;
            });
        }

        var newline = NewlineOf();
        // The data sits on its own lines, and its line breaks follow the document's newline.
        var instruction = new AxtProcessingInstruction(DataTarget,
            newline + Escape(unescaped).Replace("\n", newline, StringComparison.Ordinal) + newline);
        if (current is not null)
        {
            var inPlace = Apply("Change the sample data in the template", null, () =>
            {
                // The index is taken before the removal so the new instruction goes back into the
                // same place.
                var position = current.Index;
                current.Remove(keepWhitespace: false);
                Document.Insert(position, instruction);
                return null;
            });
            // Successive edits of the data fold into one undo step.
            MergeLastUndo("Change the sample data in the template");
            return inPlace;
        }

        return Apply("Keep the sample data in the template", null, () =>
        {
            // When the document ends in whitespace holding a newline, the instruction goes before
            // it, so that trailing text stays last.
            if (Document.Nodes is { Count: > 0 } nodes && nodes[^1] is AxtText
            { IsWhitespace: true } tail
                && tail.RawText.Contains('\n', StringComparison.Ordinal))
            {
                tail.AddBeforeSelf(new AxtText(newline));
                tail.AddBeforeSelf(instruction);
            }
            else
            {
                Document.Add(new AxtText(newline));
                Document.Add(instruction);
                Document.Add(new AxtText(newline));
            }
            return null;
        });
    }

    static string ReadEmbeddedData(AxtDocument document)
    {
        var instruction = DataInstruction(document);
        return instruction is null ? null : Unescape(instruction.Data);
    }

    static AxtProcessingInstruction DataInstruction(AxtDocument document) =>
        document.Nodes.OfType<AxtProcessingInstruction>().FirstOrDefault(p => p.Target == DataTarget);

    static string Escape(string json) => json.Replace("?>", "?\\u003e", StringComparison.Ordinal);
    static string Unescape(string data) =>
        data.Trim().Replace("\r\n", "\n", StringComparison.Ordinal).Replace("?\\u003e", "?>", StringComparison.Ordinal);

    // ----------------------------------------------- editing elements

    /// <summary>
    /// Renames an element, and with it its closing tag, keeping its prefix.
    /// </summary>
    public EditResult RenameElement(SourcePosition position, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var element = ElementAt(position);
        // Only the local name is compared, since the prefix is kept as it is.
        if (element is null || element.Document is null || element.LocalName == name)
            return null;

        var source = element.Document.ToString();
        var span = element.Span;
        var markup = source.Substring(span.Start, span.Length);
        var closingName = element.Prefix.Length > 0 ? element.Prefix + ":" + name : name;
        // The end tag is spliced first because it lies after the start tag's name, so the name's
        // offset stays valid. An element with no end tag gets only its start name changed, and the
        // prefix is carried onto both.
        if (element.EndTagSpan is { } end)
        {
            var close = "</" + closingName + ">";
            markup = markup[..(end.Start - span.Start)] + close
                + markup[(end.Start - span.Start + end.Length)..];
        }
        var nameAt = element.NameSpan.Start - span.Start;
        markup = markup[..nameAt] + closingName + markup[(nameAt + element.NameSpan.Length)..];
        var renamed = AxtElement.Parse(markup, Limits);

        return Apply($"Rename {element.Name} to {closingName}", position, () =>
        {
            element.AddBeforeSelf(renamed);
            element.Remove();
            return renamed;
        });
    }
}
