namespace Garrarix.Pdf.Markdown;

internal sealed partial class InlineParser
{
    /// <summary>
    /// CommonMark §6.2 "process emphasis": pairs the delimiter runs into emphasis (one character), strong emphasis (two)
    /// and strikethrough (<c>~~</c>), innermost first. Each pair is a span over the nodes between its opener and
    /// closer; what a run has left over stays text.
    /// </summary>
    private List<(int Start, int End, InlineStyle Style)> ProcessEmphasis()
    {
        List<(int Start, int End, InlineStyle Style)> spans = [];

        // The delimiter runs are linked in text order, so a run can be taken out of the stack in place.
        int first = -1, last = -1;
        for (int index = 0; index < _nodes.Count; index++)
        {
            if (_nodes[index] is not DelimiterNode delimiter)
            {
                continue;
            }

            if (last >= 0)
            {
                ((DelimiterNode)_nodes[last]).Next = index;
                delimiter.Previous = last;
            }
            else
            {
                first = index;
            }

            last = index;
        }

        // Where the search for an opener stops, per kind of closer: below it, no opener can match a closer of that kind.
        Dictionary<(char Char, bool CanOpen, int Length), int> bottoms = [];
        int current = first;
        while (current >= 0)
        {
            DelimiterNode closer = (DelimiterNode)_nodes[current];
            if (!closer.CanClose || closer.Count == 0)
            {
                current = closer.Next;
                continue;
            }

            var key = (closer.Char, closer.CanOpen, closer.Original % 3);
            int bottom = bottoms.TryGetValue(key, out int stop) ? stop : -1;
            int opener = closer.Previous;
            while (opener >= 0 && opener != bottom)
            {
                DelimiterNode candidate = (DelimiterNode)_nodes[opener];
                // The rule of three: when either run can both open and close, their lengths must not add up to a
                // multiple of three unless both are multiples of three.
                if (candidate.Char == closer.Char && candidate.CanOpen && candidate.Count > 0
                    && (closer.Char == '~'
                        || !((candidate.CanClose || closer.CanOpen)
                             && (candidate.Original + closer.Original) % 3 == 0
                             && !(candidate.Original % 3 == 0 && closer.Original % 3 == 0))))
                {
                    break;
                }

                opener = candidate.Previous;
            }

            if (opener < 0 || opener == bottom)
            {
                // No opener: this kind of closer searches no lower next time, and a run that cannot open leaves the
                // stack.
                bottoms[key] = closer.Previous;
                int next = closer.Next;
                if (!closer.CanOpen)
                {
                    Unlink(current);
                }

                current = next;
                continue;
            }

            DelimiterNode open = (DelimiterNode)_nodes[opener];
            int used = closer.Char == '~' ? 2 : open.Count >= 2 && closer.Count >= 2 ? 2 : 1;
            InlineStyle style = closer.Char == '~' ? InlineStyle.Strikethrough : used == 2 ? InlineStyle.Strong : InlineStyle.Emphasis;
            open.Count -= used;
            closer.Count -= used;
            spans.Add((opener, current, style));

            // The runs between the pair can no longer pair with anything outside it.
            for (int between = open.Next; between >= 0 && between != current;)
            {
                int next = ((DelimiterNode)_nodes[between]).Next;
                Unlink(between);
                between = next;
            }

            open.Next = current;
            closer.Previous = opener;
            if (open.Count == 0)
            {
                Unlink(opener);
            }

            if (closer.Count == 0)
            {
                int next = closer.Next;
                Unlink(current);
                current = next;
            }
        }

        return spans;
    }
}
