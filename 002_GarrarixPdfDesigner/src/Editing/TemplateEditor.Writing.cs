using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Paragraph and list edits: joining paragraphs, starting lists, changing list levels and
/// pasting several paragraphs. <see cref="CanJoin"/> says no to anything
/// <see cref="JoinWithNext"/> would refuse to write.</summary>
public sealed partial class TemplateEditor
{
    /// <summary>Whether the paragraph at <paramref name="position"/> can join its neighbour: forward
    /// with the paragraph after it, backward with the one before it.</summary>
    public bool CanJoin(SourcePosition position, bool forward)
    {
        var element = ElementAt(position);
        if(element is null || element.Parent is not AxtElement || !IsWritable(element) || !ParagraphNames    .Contains(element.LocalName))
        {
            return false;
        }

        if(!forward)
        {
            // The first item of a list answers yes without looking at what precedes its list.
            if(element.LocalName == "item" && Sibling(element, false) is null)
            {
                return true;
            }

            var ending = Sibling(element, false) is { } word ? LastWritable(word) : null;
            // The box joined into must end in its text; one ending in nested content is refused,
            // as a forward join from it would be.
            return ending is not null && ParagraphNames        .Contains(ending.LocalName)
                && RichText.Parse(ending, out var endingTail) is not null && endingTail is null;
        }

        // These checks repeat those in JoinWithNext and must change with them, so CanJoin never
        // says yes where JoinWithNext returns null. A box whose text is followed by nested content
        // does not join forward.
        RichText.Parse(element, out var tail);
        if(tail is not null)
        {
            return false;
        }

        var taking = Sibling(element, true);
        if(taking is null && element.LocalName == "item")
        {
            // The last item of a list looks past its list to what follows it.
            taking = Sibling(element.Parent as AxtElement, true);
        }

        var target = taking is { LocalName: "list" } list
            ? list.Elements("item").FirstOrDefault()
            : taking;
        return target is not null && IsWritable(target) && ParagraphNames.Contains(target.LocalName);
    }

    /// <summary>Join the paragraph with the one that follows, as word processors join. The
    /// <paramref name="content"/> typed at <paramref name="position"/> is written first and the next
    /// paragraph's text is appended behind it; what follows that text moves along. The last item of
    /// a list joins what follows its list; a following list gives its first item, and the list goes
    /// when that leaves it empty. The cursor stays at the join. Null when
    /// <see cref="CanJoin"/> is false.</summary>
    public WritingResult? JoinWithNext(SourcePosition position, RichText content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var element = ElementAt(position);
        if(element is null || element.Parent is not AxtElement || !IsWritable(element)
            || !ParagraphNames.Contains(element.LocalName))
        {
            return null;
        }

        RichText.Parse(element, out var tail);
        if(tail is not null)
        {
            return null;
        }

        var next = Sibling(element, true);
        if(next is null && element.LocalName == "item")
        {
            next = Sibling(element.Parent as AxtElement, true);
        }

        var target = next is { LocalName: "list" } list
            ? list.Elements("item").FirstOrDefault()
            : next;
        if(target is null || !IsWritable(target) || !ParagraphNames.Contains(target.LocalName))
        {
            return null;
        }

        var rest = RichText.Parse(target, out var targetTail);
        // The cursor lands after the typed text: content "Hello" joined with "world" gives
        // "Helloworld" and caret 5.
        var caret = content.Length;
        var result = Apply("Join paragraphs", position, () =>
        {
            WriteInline(element, content.Concat(rest));
            // Nested content behind the next paragraph's text moves behind the joined text, so a
            // join keeps its nested lists.
            MoveTail(targetTail, target, element);
            // A list left empty goes with its last item.
            var parent = target.Parent as AxtElement;
            // The parent is taken before this removal so the list the item leaves can still be
            // checked.
            target.Remove();
            if(parent is { LocalName: "list" } && !parent.Elements().Any())
            {
                parent.Remove();
            }

            return element;
        });
        return new WritingResult(result.Label, result.Selection, caret);
    }

    /// <summary>The writable boxes around <paramref name="position"/> on the same page, ordered by
    /// distance — forward in document order, back against it.</summary>
    public IEnumerable<SourcePosition> WritableNeighbours(SourcePosition position, bool forward)
    {
        var element = ElementAt(position);
        // This runs only when the sequence is enumerated, not when the method is called.
        if(element is null || Document.Root is not { } root)
        {
            yield break;
        }

        // The page: the child of the root that holds the element.
        var page = element;
        // Climbs until the parent is the root, so neighbours never cross to another page; the root
        // itself counts as its own page.
        while(page.Parent is AxtElement parent && parent != root)
        {
            page = parent;
        }

        // Document order, the page itself first. With writable boxes A, B, C, D and the element at
        // C, forward yields D and back yields B then A.
        var all = page.Descendants().Prepend(page).Where(IsWritable).ToList();
        var index = all.IndexOf(element);
        // A box that is not writable has no place in the list and yields nothing.
        if(index < 0)
        {
            yield break;
        }

        for(var i = forward ? index + 1 : index - 1; i >= 0 && i < all.Count; i += forward ? 1 : -1)
        {
            yield return PositionOf(all[i]);
        }
    }

    /// <summary>Start a list at the paragraph: a preceding list of the same kind takes it as its
    /// last item, else a new list replaces the paragraph with it as its only item. Null when the box
    /// is not a writable paragraph.</summary>
    public WritingResult? StartList(SourcePosition position, RichText content, bool numbered)
    {
        ArgumentNullException.ThrowIfNull(content);
        var paragraph = ElementAt(position);
        if(paragraph is null || paragraph.LocalName != "text" || paragraph.Parent is not AxtElement
            || !IsWritable(paragraph))
        {
            return null;
        }

        var label = numbered ? "Start a numbered list" : "Start a bulleted list";
        var attributes = Carry(paragraph, "item").Item1;
        var item = $"<item{attributes}>{content.ToMarkup()}</item>";

        // A list without a marker counts as bulleted, so a bulleted start extends it while a
        // numbered start beside it opens a new list.
        if(Sibling(paragraph, false) is { LocalName: "list" } list && IsNumbered(list) == numbered
            && list.Elements("item").LastOrDefault() is { } last)
        {
            var appended = AxtElement.Parse(Reindent(item, IndentOf(last), NewlineOf()), Limits);
            var extended = Apply(label, position, () =>
            {
                last.AddAfterSelf(appended);
                paragraph.Remove();
                return appended;
            });
            return new WritingResult(extended.Label, extended.Selection, 0);
        }

        var indent = IndentOf(paragraph);
        var step = IndentStep(paragraph);
        var newline = NewlineOf();
        var markup = $"<list marker=\"{(numbered ? "decimal" : "disc")}\">\n{step}{item}\n</list>";
        var created = AxtElement.Parse(Reindent(markup, indent, newline), Limits);
        var result = Apply(label, position, () =>
        {
            paragraph.AddBeforeSelf(created);
            paragraph.Remove();
            return created.Elements("item").First();
        });
        return new WritingResult(result.Label, result.Selection, 0);
    }

    /// <summary>Take a list item one level in: it moves into a nested list at the end of its
    /// preceding sibling, keeping the <paramref name="content"/> it is typed into. The first item
    /// of a list has nothing to nest under; it and anything but a list item are refused with an
    /// <see cref="InvalidOperationException"/>.</summary>
    public WritingResult? Indent(SourcePosition position, RichText content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if(ElementAt(position) is not { LocalName: "item" } item || item.Parent is not AxtElement
            || !IsWritable(item))
        {
            throw new InvalidOperationException("Only a list item moves in a level. Make the paragraph "
                + "a list first.");
        }

        if(Sibling(item, false) is not { LocalName: "item" } previous)
        {
            throw new InvalidOperationException("The first item of a list cannot move in a level.");
        }

        // The previous item's last nested list takes the item; without one, a new list copies the
        // marker and indent of the item's own list.
        var nested = previous.Elements("list").LastOrDefault();
        // Only marker and indent are copied, so the nested list takes no id or start from the
        // outer list.
        var created = nested is null
            ? AxtElement.Parse(StartTag(item.Parent as AxtElement, "list", false,
                new[] { "marker", "indent" }) + "</list>", Limits)
            : null;
        var indent = IndentOf(previous);
        var step = IndentStep(previous);
        var newline = NewlineOf();
        var result = Apply("Indent the item", position, () =>
        {
            // The typed content is written before the move, so what was typed into the item is
            // kept.
            WriteInline(item, content);
            if(created is not null)
            {
                // The whitespace puts the new list on its own line one step in from the previous
                // item and brings the item's closing tag back to its indent.
                AppendLine(previous, newline + indent + step);
                previous.AppendChild(created);
                AppendLine(previous, newline + indent);
            }

            item.MoveTo(nested ?? created);
            return item;
        });
        return new WritingResult(result.Label, result.Selection, 0);
    }

    /// <summary>
    /// Take a list item one level out: a nested item moves behind the item holding its list and
    /// the items after it follow into its own nested list; an item of a top-level list becomes a
    /// paragraph behind its list, and the items after it continue in a new list.
    /// </summary>
    public WritingResult? Outdent(SourcePosition position, RichText content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if(ElementAt(position) is not { LocalName: "item" } item
            || item.Parent is not AxtElement { LocalName: "list" } list || !IsWritable(item))
        {
            throw new InvalidOperationException("Only a list item moves out a level.");
        }

        var followers = new List<AxtElement>();
        // Every sibling after the item is collected before anything moves, since the moves change
        // the siblings.
        for(var next = Sibling(item, true); next is not null; next = Sibling(next, true))
        {
            followers.Add(next);
        }

        if(list.Parent is AxtElement { LocalName: "item" } holder)
        {
            // The items after this one move into its own nested list, or into a new one.
            var own = item.Elements("list").LastOrDefault();
            // A new nested list is only made when there are items to take; an item without
            // followers moves out alone.
            var created = own is null && followers.Count > 0
                ? AxtElement.Parse(StartTag(list, "list", false, new[] { "marker", "indent" }) + "</list>",
                    Limits)
                : null;
            var outer = IndentOf(holder);
            var step = IndentStep(holder);
            var lineEnd = NewlineOf();
            var result = Apply("Outdent the item", position, () =>
            {
                WriteInline(item, content);
                if(created is not null)
                {
                    AppendLine(item, lineEnd + outer + step);
                    item.AppendChild(created);
                    AppendLine(item, lineEnd + outer);
                }

                foreach(var follower in followers)
                {
                    follower.MoveTo(own ?? created);
                }

                // The item moves once the followers sit in its nested list, so it carries them
                // along.
                item.MoveAfter(holder);
                if(!list.Elements().Any())
                {
                    // The gap between the items belonged to the list that is going.
                    if(list.PreviousSibling is AxtText before
                        && string.IsNullOrWhiteSpace(before.Value))
                    {
                        before.Remove();
                    }

                    // Trailing whitespace goes only when it is the last node of the holder, the
                    // break before its closing tag; whitespace ahead of other content stays.
                    if(list.NextSibling is { } after && after is AxtText tail
                        && after.NextSibling is null && string.IsNullOrWhiteSpace(tail.Value))
                    {
                        tail.Remove();
                    }

                    list.Remove();
                }

                return item;
            });
            return new WritingResult(result.Label, result.Selection, 0);
        }

        RichText.Parse(item, out var nestedTail);
        // Only a top-level item must be free of nested content; a nested item keeps its nested
        // list and moves out with it.
        if(nestedTail is not null)
        {
            throw new InvalidOperationException("The item holds a nested list. Move its items out first.");
        }

        var indent = IndentOf(list);
        var newline = NewlineOf();
        var formatting = Carry(item, "text").Item1;
        var paragraph = AxtElement.Parse(Reindent(
            $"<text{formatting}>{content.ToMarkup()}</text>", indent, newline), Limits);
        // Outdenting b in a list a, b, c leaves a list with a, a paragraph b and a new list with
        // c; outdenting a removes the emptied list, leaving paragraph a before a list with b and
        // c.
        var rest = followers.Count > 0
            ? AxtElement.Parse(Reindent(StartTag(list, "list", false, except: new[] { "start" })
                + "</list>", indent, newline), Limits)
            : null;
        var topLevel = Apply("Make a paragraph", position, () =>
        {
            list.AddAfterSelf(paragraph);
            if(rest is not null)
            {
                paragraph.AddAfterSelf(rest);
                foreach(var follower in followers)
                {
                    follower.MoveTo(rest);
                }
            }

            item.Remove();
            if(!list.Elements().Any())
            {
                list.Remove();
            }

            return paragraph;
        });
        return new WritingResult(topLevel.Label, topLevel.Selection, 0);
    }

    /// <summary>
    /// Paste several paragraphs: the first joins the text the paste lands into, each further one
    /// opens a box behind it — an item in a list, else a paragraph, or a new list for a run of
    /// list blocks — and the text after the caret rides the last one. Null when the box is not
    /// writable; <see cref="ArgumentException"/> for fewer than two blocks and
    /// <see cref="InvalidOperationException"/> when the box is no paragraph.
    /// </summary>
    public WritingResult? PasteParagraphs(SourcePosition position, RichText before,
        IReadOnlyList<PastedBlock> blocks, RichText after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(after);
        if(blocks.Count < 2)
        {
            throw new ArgumentException(
                "Paste of one paragraph stays in the text box.", nameof(blocks));
        }

        var element = ElementAt(position);
        if(element is null || element.Parent is not AxtElement || !IsWritable(element))
        {
            return null;
        }

        if(!ParagraphNames.Contains(element.LocalName))
        {
            throw new InvalidOperationException(
                $"Several paragraphs cannot go into <{element.Name}>.");
        }

        RichText.Parse(element, out var tail);
        var item = element.LocalName == "item";
        var indent = IndentOf(element);
        var newline = NewlineOf();
        var markups = new List<string>();
        // The caret sits after the last pasted block and before the carried text: blocks "a" and
        // "bc" with after "xyz" leave "bcxyz" in the last box, caret 2.
        var caret = blocks[^1].Content.Length;
        // The loop has no step of its own: the paragraph branch advances index by one and the list
        // branch over its whole run, so each pass moves on at least one block or the loop never
        // ends.
        for(var index = 1; index < blocks.Count;)
        {
            var last = index == blocks.Count - 1;
            var pasted = blocks[index];
            // Inside a list every further block becomes an item of that list, whatever kind it was
            // pasted as; outside one, a paragraph block becomes a bare text box without the box's
            // attributes.
            if(item || pasted.Kind == PastedKind.Paragraph)
            {
                var content = last ? pasted.Content.Concat(after) : pasted.Content;
                var name = item ? "item" : "text";
                // StartTag drops the id, so the new items copy the item's other attributes without
                // repeating its id.
                markups.Add((item ? StartTag(element, "item") : "<text>")
                    + content.ToMarkup() + $"</{name}>");
                index++;
                continue;
            }

            // A list of the pasted kind opens over every consecutive block of it; the text after
            // the caret rides its last block.
            var kind = pasted.Kind;
            var run = new System.Text.StringBuilder();
            var step = IndentStep(element);
            // Consecutive blocks of one list kind share a list; a bulleted run followed by a
            // numbered run gives two lists. The first pass always matches, since the outer check
            // saw this kind at index.
            for(; index < blocks.Count && blocks[index].Kind == kind; index++)
            {
                var content = index == blocks.Count - 1 ? blocks[index].Content.Concat(after)
                    : blocks[index].Content;
                run.Append('\n').Append(step).Append("<item>").Append(content.ToMarkup()).Append("</item>");
            }

            markups.Add($"<list marker=\"{(kind == PastedKind.Numbered ? "decimal" : "disc")}\">"
                + run + "\n</list>");
        }

        // Each piece of markup becomes one element behind the box; the caret lands in the last.
        var created = markups.Select(markup => AxtElement.Parse(Reindent(markup, indent, newline), Limits))
            .ToList();
        var result = Apply("Paste", position, () =>
        {
            WriteInline(element, before.Concat(blocks[0].Content));
            var cursor = element;
            foreach(var node in created)
            {
                cursor.AddAfterSelf(node);
                cursor = node;
            }

            var end = cursor.LocalName == "list" ? cursor.Elements("item").Last() : cursor;
            // Nested content that followed the box's text moves to the last new box, so it stays
            // behind the pasted text; when a list comes last, its last item takes it.
            MoveTail(tail, element, end);
            return end;
        }, () => EngineRefusal(created));
        return new WritingResult(result.Label, result.Selection, caret);
    }

    /// <summary>Write <paramref name="content"/> as the element's inline text, ahead of whatever
    /// follows its text.</summary>
    private static void WriteInline(AxtElement element, RichText content)
    {
        RichText.Parse(element, out var tail);
        // Plain text with nothing after it is set directly; otherwise the inline nodes ahead of
        // the tail are cleared and the parsed content goes in front, keeping the tail behind it.
        if(tail is null && content.IsPlain)
        {
            element.SetText(content.Text);
            return;
        }

        if(tail is null)
        {
            element.SetText(string.Empty);
        }
        else
        {
            foreach(var node in element.Nodes.TakeWhile(n => n != tail).ToList())
            {
                node.Remove();
            }
        }

        // The markup is wrapped in one element because it may hold several top-level nodes or bare
        // text; its nodes are then inserted in order from index 0.
        var wrapper = AxtElement.Parse("<w>" + content.ToMarkup() + "</w>", Limits);
        var index = 0;
        foreach(var node in wrapper.Nodes.ToList())
        {
            node.Remove();
            element.Insert(index++, node);
        }
    }

    private static void AppendLine(AxtElement element, string whitespace)
    {
        element.Insert(element.Nodes.Count, new AxtText(whitespace));
    }

    /// <summary>Move the elements from <paramref name="tail"/> on to the end of
    /// <paramref name="to"/>; whitespace between them moves along, other text stays.</summary>
    private static void MoveTail(AxtNode? tail, AxtElement from, AxtElement to)
    {
        if(tail is null || from == to)
        {
            return;
        }

        // The nodes are copied to a list first because moving them changes from.Nodes. Text that
        // is not only whitespace stays behind.
        foreach(var node in from.Nodes.SkipWhile(n => n != tail).ToList())
        {
            if(node is AxtElement element)
            {
                element.MoveTo(to);
            }
            else if(node is AxtText text && string.IsNullOrWhiteSpace(text.Value))
            {
                var whitespace = text.Value;
                node.Remove();
                AppendLine(to, whitespace);
            }
        }
    }

    /// <summary>The last box a backward join lands in: the deepest last item of a list, else the
    /// element itself when it is writable.</summary>
    private static AxtElement? LastWritable(AxtElement element)
    {
        if(element.LocalName == "list")
        {
            var item = element.Elements("item").LastOrDefault();
            if(item is null)
            {
                return null;
            }

            // The descent follows the last nested list of each last item; an item whose nested
            // list has no items gives null.
            var nested = item.Elements("list").LastOrDefault();
            return nested is null ? item : LastWritable(nested);
        }

        return IsWritable(element) ? element : null;
    }

    private static bool IsNumbered(AxtElement list)
    {
        var marker = list.GetAttribute("marker");
        // A missing marker counts as bulleted; any marker outside BulletMarkers counts as
        // numbered.
        return marker is not null && !BulletMarkers.Contains(marker);
    }

    /// <summary>A start tag named <paramref name="name"/> carrying the attributes of
    /// <paramref name="source"/>: without its id unless <paramref name="keepId"/>, limited to
    /// <paramref name="only"/> and without <paramref name="except"/> when given.</summary>
    private static string StartTag(AxtElement source, string name, bool keepId = false,
        string[]? only = null, string[]? except = null)
    {
        var tag = new System.Text.StringBuilder("<").Append(name);
        foreach(var attribute in source.Attributes)
        {
            if((!keepId && attribute.Name == "id")
                || (only is not null && !only.Contains(attribute.Name))
                || (except is not null && except.Contains(attribute.Name)))
            {
                continue;
            }

            if(source.GetAttribute(attribute.Name) is { } value)
            {
                tag.Append(' ').Append(attribute.Name).Append("=\"")
                    .Append(RichText.EscapeAttribute(value)).Append('"');
            }
        }

        return tag.Append('>').ToString();
    }
}
