namespace Garrarix.Pdf.Review;

using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

/// <summary>
/// A comment on a PDF page: a note, a text box, a markup, a shape, a stamp or
/// an attachment, read and written through the annotation that holds it.
/// </summary>
public sealed class PdfComment
{
    internal PdfComment(PdfAnnotation annotation, PdfCommentType type)
    {
        Annotation = annotation;
        Type = type;
    }

    /// <summary>The annotation that holds the comment.</summary>
    public PdfAnnotation Annotation { get; }

    /// <summary>The comment's dictionary.</summary>
    public PdfDictionary Dictionary => Annotation.Dictionary;

    /// <summary>The page the comment is on.</summary>
    public PdfPage Page => Annotation.Page;

    /// <summary>What kind of comment this is.</summary>
    public PdfCommentType Type { get; }

    /// <summary>The area the comment covers on the page.</summary>
    public PdfRectangle Rectangle => Annotation.Rectangle;

    /// <summary>What the comment says: the note's text, what a text box shows, what a file attachment is for.</summary>
    public string? Text
    {
        get => Annotation.Contents;
        set
        {
            Annotation.Contents = value;

            // The plain text and the rich text are two ways of saying one thing,
            // so a plain replacement may not leave the old rich text behind to contradict it.
            Dictionary.Remove(ReviewNames.RC);
            Touch();
            // A text box shows its text on the page, so its appearance is redrawn. Other kinds
            // keep theirs.
            if (Type == PdfCommentType.FreeText) UpdateAppearance();
        }
    }

    /// <summary>
    /// The comment's rich text as XML, or null when the comment has only its plain text.
    /// </summary>
    /// <remarks>
    /// Setting it also sets the plain text, to its words with the markup left out.
    /// </remarks>
    /// <exception cref="ArgumentException">The value is not well-formed XML, or nests too deeply.</exception>
    public string? RichText
    {
        get => ReadRichText(Dictionary);
        set
        {
            if (value is null)
            {
                Dictionary.Remove(ReviewNames.RC);
            }
            else
            {
                // Parsing comes before anything is written, so a rejected value leaves both the
                // plain and the rich text as they were.
                var body = Garrarix.Pdf.Review.RichText.Parse(value)
                    ?? throw new ArgumentException("Rich text must be well-formed XML with at least one element, such as an XHTML <body>, nested at most 256 levels deep.", nameof(value));
                Annotation.Contents = Garrarix.Pdf.Review.RichText.ToPlainText(body);
                Dictionary[ReviewNames.RC] = new PdfString(value);
            }

            Touch();
            if (Type == PdfCommentType.FreeText) UpdateAppearance();
        }
    }

    /// <summary>The pop-up window the comment's contents open in, or null.</summary>
    public PdfCommentPopup? Popup
    {
        get
        {
            if (Dictionary.GetDictionary(ReviewNames.Popup) is not { } popup)
                return null;
            // The pop-up counts only when its dictionary is the very object held among this page's
            // annotations. A Popup entry pointing anywhere else reads as no pop-up.
            if (Page.Annotations.FirstOrDefault(a => ReferenceEquals(a.Dictionary, popup)) is not { } annotation)
                return null;
            return new PdfCommentPopup(annotation);
        }
    }

    /// <summary>The document a file attachment comment points at.</summary>
    public PdfAttachment? Attachment
    {
        get
        {
            if (Type != PdfCommentType.FileAttachment) return null;

            // A missing FS entry gives null rather than an empty attachment.
            return Dictionary.Get(ReviewNames.FS) is { } file
                ? Page.Document.Attachments.Create(null, file)
                : null;
        }
    }

    /// <summary>Who the comment is from -- the reviewer's name -- or null.</summary>
    public string? Author
    {
        get => Annotation.Author;
        set => Annotation.Author = value;
    }

    /// <summary>The comment's subject, or null.</summary>
    public string? Subject
    {
        get => Dictionary.Get(ReviewNames.Subj)?.Resolve() is PdfString subj ? subj.ToText() : null;
        set => SetOrRemove(ReviewNames.Subj, value is null ? null : new PdfString(value));
    }

    /// <summary>The name that identifies the comment on its page, or null for one without one.</summary>
    public string? Name => Annotation.Name;

    /// <summary>When the comment was made.</summary>
    public DateTimeOffset? Created => Annotation.Created;

    /// <summary>When the comment was last changed.</summary>
    public DateTimeOffset? Modified => Annotation.Modified;

    /// <summary>The comment's colour.</summary>
    public PdfColor? Color
    {
        get => Annotation.Color;
        set
        {
            Annotation.Color = value;
            Touch();
            UpdateAppearance();
        }
    }

    /// <summary>How see-through the comment is on the page, 0 fully clear to 1 fully opaque.</summary>
    public double Opacity
    {
        get
        {
            var value = Dictionary.Get(ReviewNames.CA)?.Resolve();
            // A missing or unreadable value reads as 1, fully opaque. Stored values outside the
            // range are clamped, so 1.5 reads as 1 and -0.2 as 0.
            if (value is PdfReal real && double.IsFinite(real.Value))
                return Math.Clamp(real.Value, 0, 1);
            if (value is PdfInteger integer)
                return Math.Clamp(integer.Value, 0, 1);
            return 1;
        }
        set
        {
            // The test is negated so that NaN also fails it.
            if (!(value >= 0 && value <= 1))
                throw new ArgumentOutOfRangeException(nameof(value), value, "The opacity is between 0 and 1.");

            // Full opacity removes the entry, since an absent one already reads as 1. Other values
            // are rounded to four places, so 0.123456 becomes 0.1235.
            SetOrRemove(ReviewNames.CA, value >= 1 ? null : new PdfReal(Math.Round(value, 4)));
            Touch();
            UpdateAppearance();
        }
    }

    /// <summary>The symbol a note comment is drawn with. Other kinds ignore it.</summary>
    public PdfNoteIcon Icon => CommentKinds.IconFrom(Dictionary.GetName(ReviewNames.Name)?.ToString());

    /// <summary>The comment this one is a reply to, or null when it opens a thread.</summary>
    public PdfComment? InReplyTo
    {
        get
        {
            if (Dictionary.GetDictionary(ReviewNames.IRT) is not { } parent) return null;

            return PdfComments.Of(Page.Document).Find(parent);
        }
    }

    /// <summary>Whether the comment is an answer to another comment.</summary>
    public bool IsReply => Dictionary.Get(ReviewNames.IRT) is not null;

    /// <summary>The answers to the comment, as they were added.</summary>
    public IReadOnlyList<PdfComment> Replies
    {
        get
        {
            var replies = new List<PdfComment>();
            // State records and answers tied by RT Group are left out of the replies.
            replies.AddRange(Answers(state: false).Select(PdfComments.Wrap)!);
            return Array.AsReadOnly(replies.ToArray());
        }
    }

    /// <summary>
    /// Every review position set on the comment, in the order they were
    /// added, each naming who set it. Empty when the comment has never been
    /// triaged, which is different from one that has been set to <see cref="PdfReviewState.None"/>.
    /// </summary>
    public IReadOnlyList<PdfReviewStateChange> StateHistory
    {
        get
        {
            var changes = new List<PdfReviewStateChange>();
            // An unrecognised state name counts as None rather than dropping the change, so the
            // history keeps one entry per record.
            changes.AddRange(Answers(state: true)
                .Where(a => "Review".Equals(a.Dictionary.Get(ReviewNames.StateModel)?.Resolve() is PdfString m ? m.ToText() : null, StringComparison.Ordinal))
                .Select(a =>
                {
                    var state = a.Dictionary.Get(ReviewNames.State)?.Resolve() is PdfString s ? s.ToText() : null;
                    return new PdfReviewStateChange(CommentKinds.StateFrom(state) ?? PdfReviewState.None, a.Author, a.Modified);
                }));
            return Array.AsReadOnly(changes.ToArray());
        }
    }

    /// <summary>The reviewer's current position on the comment.</summary>
    public PdfReviewState State => Latest(StateHistory)?.State ?? PdfReviewState.None;

    /// <summary>Whether the comment is currently marked -- a single yes/no, set and cleared like the triage.</summary>
    public bool IsMarked
    {
        get
        {
            var changes = Answers(state: true)
                .Where(a => "Marked".Equals(a.Dictionary.Get(ReviewNames.StateModel)?.Resolve() is PdfString m ? m.ToText() : null, StringComparison.Ordinal))
                .Select(a => (Marked: (a.Dictionary.Get(ReviewNames.State)?.Resolve() is PdfString s ? s.ToText() : null) == "Marked", a.Modified))
                .ToList();
            // A comment that was never marked reads as unmarked.
            if (changes.Count is 0) return false;

            // The choice starts from the last record added and is displaced only by a strictly
            // later date. Ties, and an undated last record, keep the one added last.
            var latest = changes[^1];
            foreach (var change in changes)
                if (change.Modified is { } modified && latest.Modified is { } latestModified && modified > latestModified)
                    latest = change;
            return latest.Marked;
        }
    }

    /// <summary>
    /// Answers this comment with a note placed where this one sits, carrying
    /// its text and naming who wrote it.
    /// </summary>
    public PdfComment Reply(string text, string? author = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        var answer = PdfPageComments.Create("Text", ReplyArea(), text, author, null);
        answer[ReviewNames.Name] = PdfName.Of("Comment");
        answer[PdfName.F] = PdfInteger.Of(28);
        // Reference throws for a comment held directly, and it does so before Insert, so the page
        // never gets a half-made reply.
        answer[ReviewNames.IRT] = Reference();

        var comment = PdfComments.Wrap(PdfPageComments.Insert(Page, answer))!;

        // A reply is drawn blank.
        CommentAppearance.Blank(comment);

        return comment;
    }

    /// <summary>
    /// Sets where the comment stands in a review -- accepted, rejected,
    /// cancelled, completed, or back to none -- as a reply recorded against it,
    /// kept as a history.
    /// </summary>
    public PdfComment SetState(PdfReviewState state, string? author = null)
    {
        // States are looked up by the enum's value, so an undefined cast value is refused here
        // rather than failing as an index out of range.
        if (!Enum.IsDefined(state)) throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown review state.");

        AddState("Review", CommentKinds.State(state), author, null);
        return this;
    }

    /// <inheritdoc cref="SetState(PdfReviewState, string?)"/>
    /// <param name="text">The text the recorded reply carries; null writes a generated one.</param>
    public PdfComment SetState(PdfReviewState state, string? author, string? text)
    {
        if (!Enum.IsDefined(state)) throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown review state.");

        AddState("Review", CommentKinds.State(state), author, text);
        return this;
    }

    /// <summary>Sets whether the comment is marked, as a reply recorded against it; kept as a history the way the triage is.</summary>
    public PdfComment SetMarked(bool marked, string? author = null)
    {
        AddState("Marked", marked ? "Marked" : "Unmarked", author, null);
        return this;
    }

    /// <inheritdoc cref="SetMarked(bool, string?)"/>
    /// <param name="text">The text the recorded reply carries, which is what a reader shows; null keeps the generated one.</param>
    public PdfComment SetMarked(bool marked, string? author, string? text)
    {
        AddState("Marked", marked ? "Marked" : "Unmarked", author, text);
        return this;
    }

    /// <summary>
    /// Gives the comment the pop-up window it expands into when clicked,
    /// reusing the one it already has. Without an area the pop-up is placed
    /// beside the comment.
    /// </summary>
    public PdfCommentPopup AddPopup(PdfRectangle? area = null, bool open = false)
    {
        // A computed area is checked like a given one. The negated tests also turn away NaN and
        // zero sizes.
        var resolved = area ?? PdfCommentPopup.DefaultArea(Rectangle, Page.CropBox);
        if (!(resolved.Width > 0) || !(resolved.Height > 0) || !double.IsFinite(resolved.Width) || !double.IsFinite(resolved.Height))
            throw new ArgumentException("The rectangle must have a positive, finite width and height.", nameof(area));

        // Reusing the existing pop-up keeps the comment to a single one. Its area and open state
        // are overwritten.
        if (Popup is { } existing)
        {
            existing.Rectangle = resolved;
            existing.IsOpen = open;
            return existing;
        }

        var dictionary = new PdfDictionary
        {
            [PdfName.Subtype] = ReviewNames.Popup,
            [PdfName.Of("Rect")] = resolved.ToPdfArray(),
            [PdfName.F] = PdfInteger.Of(28),
            [PdfCommentPopup.Parent] = Reference(),
            [PdfCommentPopup.Open] = PdfBoolean.Of(open),
        };
        // The page assigns the reference, so the pop-up is added before the comment can point at
        // it.
        var annotation = Page.Annotations.Add(dictionary);
        Dictionary[ReviewNames.Popup] = annotation.Reference;
        return new PdfCommentPopup(annotation);
    }

    /// <summary>Removes the comment's pop-up window, reporting whether it had one.</summary>
    public bool RemovePopup()
    {
        var popup = Popup;
        // The key is removed even when its target is not among the page's annotations, which
        // clears a stale link. The result is then false.
        Dictionary.Remove(ReviewNames.Popup);
        return popup is not null && Page.Annotations.Remove(popup.Annotation);
    }

    internal static string? ReadRichText(PdfDictionary dictionary)
    {
        switch (dictionary.Get(ReviewNames.RC)?.Resolve())
        {
            case PdfString text:
                return text.ToText();
            case PdfStream stream:
                var bytes = stream.ReadDecoded();
                // A stream starting with FE FF is read as UTF-16 big-endian. Anything else is read
                // as UTF-8, with a leading byte-order mark dropped.
                if (bytes is not null && bytes.Length >= 2 && bytes[0] is 0xFE && bytes[1] is 0xFF)
                    return System.Text.Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
                return System.Text.Encoding.UTF8.GetString(bytes!).TrimStart('\uFEFF');
            default:
                return null;
        }
    }

    /// <summary>
    /// Redraws the comment's appearance. A reply is drawn blank.
    /// </summary>
    public void UpdateAppearance()
    {
        if (IsReply) CommentAppearance.Blank(this);
        else CommentAppearance.Update(this);
    }

    /// <summary>Removes the comment from the page, along with its thread.</summary>
    public void Remove() => PdfComments.RemoveThread(this);

    /// <summary>Describes the comment: its kind, page, author and text.</summary>
    public override string ToString()
    {
        // Page.Index counts from zero, but the description counts from one.
        return string.Create(CultureInfo.InvariantCulture, $"{Type} on page {Page.Index + 1} by {Author ?? "?"}: {Text}");
    }

    internal PdfReference Reference() =>
        Annotation.Reference ?? throw new InvalidOperationException("The comment is not stored as an indirect object, so nothing can refer to it.");

    internal IEnumerable<PdfAnnotation> Answers(bool state)
    {
        foreach (var annotation in Page.Annotations)
        {
            // Answers are matched by identity with this dictionary, so an answer counts only when
            // its IRT resolves to this very object.
            if (!ReferenceEquals(
                    (annotation.Dictionary.GetDictionary(ReviewNames.IRT)),
                    Dictionary))
                continue;
            // With state true, only records carrying a StateModel are yielded. With false, only
            // plain answers are yielded.
            if (((annotation.Dictionary.Get(ReviewNames.StateModel))is not null) != state) continue;
            if (!state && ReviewNames.Group.Equals(annotation.Dictionary.GetName(ReviewNames.RT)))
                continue;

            // An answer that is not a comment is left out of the replies.
            if (!state && PdfComments.Wrap(annotation) is null) continue;

            yield return annotation;
        }
    }

    /// <summary>
    /// The latest position set: a dated change earlier than the one chosen so
    /// far is skipped, and any other change takes its place.
    /// </summary>
    static PdfReviewStateChange? Latest(IReadOnlyList<PdfReviewStateChange> history)
    {
        PdfReviewStateChange? latest = null;
        foreach (var change in history)
        {
            // A change without a date always takes over, and an equal date goes to the later one.
            // Dates 5, 9, 9 pick the last. Dates 9, then 5, keep the first.
            if (latest is not null && change.Modified is not null && latest.Modified is not null && change.Modified < latest.Modified)
                continue;   // Earlier than the one already chosen.

            latest = change;
        }
        return latest;
    }

    PdfRectangle ReplyArea()
    {
        var rect = Rectangle;
        // A rectangle with no area, or with NaN sides, gives a 20 by 20 square at its lower-left
        // corner, so the reply has somewhere to sit.
        if (!(rect.Width > 0) || !(rect.Height > 0))
            return new PdfRectangle(rect.Left, rect.Bottom, rect.Left + 20, rect.Bottom + 20);

        return rect;
    }

    void AddState(string model, string state, string? author, string? text)
    {
        // Without text or author, the record reads, for example, "Rejected set by unknown".
        var answer = PdfPageComments.Create("Text", ReplyArea(), text ?? $"{state} set by {author ?? "unknown"}", author, null);
        answer[ReviewNames.Name] = PdfName.Of("Comment");
        answer[PdfName.F] = PdfInteger.Of(30);
        answer[ReviewNames.IRT] = Reference();
        answer[ReviewNames.StateModel] = new PdfString(model);
        answer[ReviewNames.State] = new PdfString(state);

        PdfPageComments.Insert(Page, answer);
    }

    /// <summary>
    /// Times are recorded in UTC.
    /// </summary>
    void Touch() => Annotation.Modified = DateTimeOffset.UtcNow;

    void SetOrRemove(PdfName key, PdfObject? value)
    {
        if (value is null) Dictionary.Remove(key);
        else Dictionary[key] = value;
    }
}

/// <summary>
/// The pop-up window a comment expands into when clicked: its own area and
/// whether it stands open when the page is shown. Attach it with <see
/// cref="PdfComment.AddPopup"/> or read one back with <see cref="PdfComment.Popup"/>.
/// </summary>
public sealed class PdfCommentPopup
{
    internal static readonly PdfName Open = PdfName.Of("Open");
    internal static readonly PdfName Parent = PdfName.Of("Parent");

    internal PdfCommentPopup(PdfAnnotation annotation) => Annotation = annotation;

    /// <summary>The pop-up window's annotation.</summary>
    public PdfAnnotation Annotation { get; }

    /// <summary>The pop-up's area on the page.</summary>
    public PdfRectangle Rectangle
    {
        get => Annotation.Rectangle;
        set => Annotation.Rectangle = value;
    }

    /// <summary>Whether the pop-up stands open when the page is shown.</summary>
    public bool IsOpen
    {
        get => Annotation.Dictionary.Get(Open)?.Resolve() is PdfBoolean { Value: true };
        set => Annotation.Dictionary[Open] = PdfBoolean.Of(value);
    }

    internal static PdfRectangle DefaultArea(PdfRectangle comment, PdfRectangle page)
    {
        // For a comment at (100, 500, 150, 520) on a (0, 0, 612, 792) page, the result is (158,
        // 400, 358, 520). When there is no room on the right, the pop-up goes left of the comment,
        // held inside the page's left edge.
        const double height = 120, width = 200, gap = 8;
        var top = Math.Min(comment.Top, page.Top);
        var bottom = Math.Max(top - height, page.Bottom);
        top = Math.Max(top, bottom + height);   // A page shorter than the height keeps the pop-up's height.

        var left = comment.Right + gap + width <= page.Right
            ? comment.Right + gap
            : Math.Max(page.Left, comment.Left - gap - width);
        return new PdfRectangle(left, bottom, left + width, top);
    }
}
