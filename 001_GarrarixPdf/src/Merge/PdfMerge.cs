using System.Globalization;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// Mail merges -- a template filled in once for every record of a data set and rendered each
/// time -- and the check of a data set against the fields a merge needs.
/// </summary>
public static class PdfMerge
{
    /// <summary>
    /// Renders every record of a data set and hands each document to an output.
    /// </summary>
    /// <param name="template">The template to fill in.</param>
    /// <param name="records">The records of the data.</param>
    /// <param name="output">Where the documents go.</param>
    /// <param name="options">Run-wide options. The defaults when omitted.</param>
    /// <returns>The rendering report.</returns>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static MergeReport Run(
        MergeTemplate template,
        IEnumerable<MergeRecord> records,
        MergeOutput output,
        MergeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(output);

        // Selection and ordering come from the run. The report is created by the run rather than
        // passed in.
        var run = new MergeRun(template, output, options ?? MergeOptions.Default, null);

        foreach (var record in run.Prepare(records))
        {
            run.Render(record);
        }

        // This runs only if every record rendered. An exception from Render skips both Complete
        // and Finish.
        run.Complete();
        output.Finish(run);
        return run.Report;
    }

    /// <summary>
    /// Renders every record of an asynchronous data set and hands each document to an output.<br/>
    /// When the options set an order, all records are read first and then rendered in that order;
    /// otherwise each record is rendered as soon as it is read.
    /// </summary>
    /// <param name="template">The template to fill in.</param>
    /// <param name="records">The records of the data.</param>
    /// <param name="output">Where the documents go.</param>
    /// <param name="options">Run-wide options. The defaults when omitted.</param>
    /// <param name="cancellationToken">Cancels the run.</param>
    /// <returns>The rendering report.</returns>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static async Task<MergeReport> RunAsync(
        MergeTemplate template,
        IAsyncEnumerable<MergeRecord> records,
        MergeOutput output,
        MergeOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(output);

        options ??= MergeOptions.Default;

        var run = new MergeRun(template, output, options, null);

        // An order needs the whole data set, so every record is held in memory before the first
        // one renders.
        if (options.Order is not null)
        {
            var all = new List<MergeRecord>();

            await foreach (var record in records.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                all.Add(record);
            }

            foreach (var record in run.Prepare(all))
            {
                // In ordered mode reading has already finished, so cancellation is checked here
                // before each record.
                cancellationToken.ThrowIfCancellationRequested();
                // Prefetching is awaited so that the synchronous Render does not block on it.
                await run.PrefetchAsync(record, cancellationToken).ConfigureAwait(false);
                run.Render(record);
            }
        }
        else
        {
            // The local Prepare numbers the records and stops reading the source as soon as the
            // run is done.
            await foreach (var record in Prepare(run, records, cancellationToken).ConfigureAwait(false))
            {
                await run.PrefetchAsync(record, cancellationToken).ConfigureAwait(false);
                run.Render(record);
            }
        }

        run.Complete();
        output.Finish(run);
        return run.Report;
    }

    /// <summary>
    /// Renders the records of a data set lazily, one document per record.
    /// </summary>
    /// <param name="template">The template to fill in.</param>
    /// <param name="records">The records of the data.</param>
    /// <param name="options">Run-wide options. The defaults when omitted.</param>
    /// <param name="report">A report to add to, or <see langword="null"/>.</param>
    /// <returns>The documents, in the order they are rendered.</returns>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static IEnumerable<MergeDocument> Render(
        MergeTemplate template,
        IEnumerable<MergeRecord> records,
        MergeOptions? options = null,
        MergeReport? report = null)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(records);

        // Arguments are checked here because RenderDocuments is an iterator, and checks inside it
        // would run only at the first MoveNext.
        return RenderDocuments(template, records, options ?? MergeOptions.Default, report);
    }

    /// <summary>
    /// Checks every record of a data set for required fields that are missing or empty.
    /// </summary>
    /// <param name="records">The records of the data.</param>
    /// <param name="options">Run-wide options. The defaults when omitted.</param>
    /// <param name="fields">Further fields that are required, or <see langword="null"/>.</param>
    /// <returns>The check report.</returns>
    /// <exception cref="ArgumentNullException">The records are <see langword="null"/>.</exception>
    public static MergeCheckReport Check(
        IEnumerable<MergeRecord> records,
        MergeOptions? options = null,
        IEnumerable<string>? fields = null)
    {
        ArgumentNullException.ThrowIfNull(records);

        options ??= MergeOptions.Default;

        // Required fields from the options come first, then the extra fields. Duplicates are
        // dropped ignoring case, keeping the first spelling.
        var required = MergeRun.RequiredFields(options)
                               .Concat(fields ?? Array.Empty<string>())
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToList();
        var culture = options.Culture ?? CultureInfo.InvariantCulture;
        var issues = new List<MergeRecordIssue>();
        var count = 0;

        foreach (var record in records)
        {
            // Every record is counted, whether or not it has an issue.
            count++;

            // The record is checked as mapped with the options, not as given.
            var issue = Issue(MergeRun.Map(record, options, culture), required, options);

            if (issue is not null)
            {
                issues.Add(issue);
            }
        }

        return new MergeCheckReport(count, issues, required);
    }

    /// <summary>
    /// Checks every record of a data set for the fields of a template and the required fields of
    /// the options.
    /// </summary>
    /// <param name="template">The template whose fields are required.</param>
    /// <param name="records">The records of the data.</param>
    /// <param name="options">Run-wide options. The defaults when omitted.</param>
    /// <returns>The check report.</returns>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static MergeCheckReport Check(
        MergeTemplate template,
        IEnumerable<MergeRecord> records,
        MergeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(template);

        // The template's fields are added to those the options require.
        return Check(records, options, template.Fields);
    }

    /// <summary>
    /// The issue of one record: the required fields it lacks and those it leaves empty, or
    /// <see langword="null"/> when it has none.
    /// </summary>
    internal static MergeRecordIssue? Issue(MergeRecord record, IReadOnlyList<string> required, MergeOptions options)
    {
        // The lists are created only when a field fails, so a record without issues allocates
        // nothing.
        List<string>? missing = null;
        List<string>? empty = null;

        foreach (var field in required)
        {
            // A field that is absent counts as missing only, never also as empty.
            if (!record.Has(field))
            {
                (missing ??= new List<string>()).Add(field);
            }
            else if (record.IsEmpty(field))
            {
                (empty ??= new List<string>()).Add(field);
            }
        }

        // Whichever list stayed null is replaced by an empty one, so an issue never holds a null
        // list.
        return missing is null && empty is null
            ? null
            : new MergeRecordIssue(
                record.Number,
                MergeRun.Key(record, options),
                missing ?? new List<string>(),
                empty ?? new List<string>());
    }

    /// <summary>
    /// Numbers the records as they are read, passes on those the run selects, and stops as soon
    /// as the run is done.
    /// </summary>
    private static async IAsyncEnumerable<MergeRecord> Prepare(
        MergeRun run,
        IAsyncEnumerable<MergeRecord> records,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Numbers start at 1 and count every record read, including records the run does not
        // select.
        var number = 0;

        await foreach (var record in records.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            var selected = run.Select(record, ++number);

            if (selected is not null)
            {
                yield return selected;
            }

            // This is checked after each record, selected or not, so no record is read after the
            // run is done.
            if (run.Done(number))
            {
                yield break;
            }
        }
    }

    internal static IEnumerable<MergeDocument> RenderDocuments(
        MergeTemplate template,
        IEnumerable<MergeRecord> records,
        MergeOptions options,
        MergeReport? report)
    {
        // The per-record output puts each document into the queue, which is drained after every
        // record, so documents are yielded as they render.
        var queue = new Queue<MergeDocument>(1);
        var run = new MergeRun(template, MergeOutput.PerRecord(queue.Enqueue), options, report);

        foreach (var record in run.Prepare(records))
        {
            run.Render(record);

            // One record may hand over any number of documents, including none.
            while (queue.Count > 0)
            {
                yield return queue.Dequeue();
            }
        }

        // This is reached only when the caller enumerates to the end. Stopping early skips
        // Complete.
        run.Complete();
    }
}

/// <summary>
/// The exception raised when a mail merge fails.
/// </summary>
public sealed class MergeException : Exception
{
    /// <summary>Creates an exception with a default message.</summary>
    public MergeException()
        : base("A record of the data merge failed to render.")
    {
    }

    /// <summary>Creates an exception with a message.</summary>
    /// <param name="message">The message.</param>
    public MergeException(string? message) : base(message)
    {
    }

    /// <summary>Creates an exception with a message and an inner exception.</summary>
    /// <param name="message">The message.</param>
    /// <param name="innerException">The exception that caused the failure.</param>
    public MergeException(string? message, Exception? innerException) : base(message, innerException)
    {
    }

    /// <summary>The number of the record that failed.</summary>
    public int RecordNumber { get; init; }
}
