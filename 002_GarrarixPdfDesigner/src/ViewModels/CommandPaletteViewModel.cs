using System.Collections.ObjectModel;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The searchable list of things to do.</summary>
/// <remarks>
/// Nothing here touches the document: each entry carries its own action and availability, so the
/// same command is available from a menu without duplicating its guards.
/// </remarks>
public sealed partial class CommandPaletteViewModel : ObservableObject
{
    /// <summary>The most results shown, so a vague query stays scannable.</summary>
    public const int MaxResults = 60;

    /// <summary>How many recently run commands are remembered.</summary>
    public const int RecentCount = 5;

    private readonly Func<IReadOnlyList<PaletteEntry>> source;
    private readonly List<string> recentlyRun = new();

    /// <param name="source">The entries on offer right now, including any created afterwards.</param>
    public CommandPaletteViewModel(Func<IReadOnlyList<PaletteEntry>> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
    }

    private IReadOnlyList<PaletteEntry> entries = Array.Empty<PaletteEntry>();

    /// <summary>The results for <see cref="Query"/>, best first.</summary>
    public ObservableCollection<PaletteEntry> Results { get; } = new();

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    [ObservableProperty]
    private string query = string.Empty;

    [ObservableProperty]
    private PaletteEntry? selectedEntry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    public partial string Message { get; private set; } = string.Empty;

    /// <summary>True when nothing matches the query, so the empty state shows.</summary>
    public bool IsEmpty => Results.Count == 0;

    /// <summary>True while a one-line note under the box has something to say.</summary>
    public bool HasMessage => Message.Length > 0;

    /// <summary>What to show when nothing matches.</summary>
    public string EmptyText => $"Nothing matches \"{Query.Trim()}\". Try another word, such as \"save\", \"table\" or \"theme\".";

    /// <summary>Opens the palette with the full list and an empty query.</summary>
    [RelayCommand]
    public void Open()
    {
        entries = source();
        foreach (PaletteEntry entry in entries)
        {
            entry.Refresh();
        }

        Message = string.Empty;
        // Setting an already empty Query raises no change, so OnQueryChanged would not run; filter
        // directly here instead.
        if (Query.Length == 0)
        {
            Filter();
        }
        else
        {
            // A previous query is deliberately not restored: the palette always opens empty and
            // showing what the application can do, not what the user typed last time.
            Query = string.Empty;
        }

        IsOpen = true;
    }

    /// <summary>Closes the palette without choosing anything.</summary>
    [RelayCommand]
    public void Close()
    {
        IsOpen = false;
        Message = string.Empty;
    }

    /// <summary>Moves the selection up or down by one entry.</summary>
    public void Move(int delta)
    {
        if (Results.Count == 0)
        {
            return;
        }

        // A selection that is missing or no longer in Results counts as none: down then starts at
        // the top and up at the bottom.
        int current = SelectedEntry is null ? -1 : Results.IndexOf(SelectedEntry);
        // Moves clamp rather than wrap, so with three results pressing down on the last one stays
        // there.
        int next = current < 0
            ? (delta > 0 ? 0 : Results.Count - 1)
            : Math.Clamp(current + delta, 0, Results.Count - 1);
        SelectedEntry = Results[next];
    }

    /// <summary>Closes the palette and carries out the chosen entry.</summary>
    /// <remarks>
    /// With no entry passed the selection runs, which is what pressing Enter means. The entry's
    /// own availability is checked again first, because it may have changed since the list was
    /// drawn.
    /// </remarks>
    [RelayCommand]
    public async Task RunAsync(PaletteEntry? entry)
    {
        entry ??= SelectedEntry;
        // Close runs before the action is awaited, so a second Enter during a long action finds
        // the palette closed and does nothing.
        if (entry is null || !IsOpen)
        {
            return;
        }

        entry.Refresh();
        // An unavailable entry leaves the palette open with the reason shown, and it is not
        // recorded as recent.
        if (!entry.IsEnabled)
        {
            Message = entry.Title + " is not available now. " + entry.UnavailableReason;
            return;
        }

        // Most recent first, no duplicates, at most RecentCount ids: running the third of five
        // moves it to the front and keeps five.
        recentlyRun.Remove(entry.Id);
        recentlyRun.Insert(0, entry.Id);
        if (recentlyRun.Count > RecentCount)
        {
            recentlyRun.RemoveAt(recentlyRun.Count - 1);
        }

        Close();
        await entry.RunAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Orders entries for a query.
    /// </summary>
    /// <remarks>
    /// Matches in the title rank above matches in the category, keywords or detail, and a title
    /// that starts with the query ranks above a title that contains it. Recent commands come first
    /// when the query is empty and get only a small boost otherwise, so "ta" finds tables rather
    /// than the command run a moment ago.
    /// Disabled entries are kept: that is how the palette shows there is something to turn on.
    /// </remarks>
    public static IReadOnlyList<PaletteEntry> Search(
        IReadOnlyList<PaletteEntry> all, string query, IReadOnlyList<string>? recent = null)
    {
        ArgumentNullException.ThrowIfNull(all);

        string[] words = (query ?? string.Empty).Split(
            new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var scored = new List<(PaletteEntry Entry, int Score, int Order)>();
        for (int index = 0; index < all.Count; index++)
        {
            PaletteEntry entry = all[index];
            // An empty or all-space query keeps every entry at score zero, so only the recent
            // boost orders them.
            int score = words.Length == 0 ? 0 : ScoreOf(entry, words);
            if (score < 0)
            {
                continue;
            }

            // Comparing with the rejoined words lets a query typed with extra spaces still count
            // as the exact title.
            if (words.Length > 0 && string.Equals(entry.Title, string.Join(' ', words), StringComparison.OrdinalIgnoreCase))
            {
                score += 50;
            }

            if (recent is not null)
            {
                int at = recent.ToList().IndexOf(entry.Id);
                if (at >= 0)
                {
                    // With no query a recent entry gets 1000 down to 996 and so leads every other
                    // entry, which all score zero. While typing it gets at most 20, less than the
                    // gap between a title prefix (100) and a word start in the title (60).
                    score += words.Length == 0 ? 1000 - at : 20 - at;
                }
            }

            // The original index is kept so ties can fall back to the order the entries came in.
            scored.Add((entry, score, index));
        }

        // Ties put available entries first and otherwise keep the order the page gave them in,
        // which reads more natural than forcing every tie alphabetical.
        return [.. scored
            .OrderByDescending(s => s.Score)
            .ThenBy(s => s.Entry.IsEnabled ? 0 : 1)
            .ThenBy(s => s.Order)
            .Take(MaxResults)
            .Select(s => s.Entry)];
    }

    private static int ScoreOf(PaletteEntry entry, string[] words)
    {
        string title = entry.Title;
        // Joined with spaces so a word at the start of the keywords or detail still counts as
        // starting a word.
        string wider = entry.CategoryText + " " + entry.Keywords + " " + entry.Detail;

        int total = 0;
        // Every word must match somewhere or the entry is dropped; the scores add up, so "ins tab"
        // on "Insert table" scores 100 + 60.
        foreach (string word in words)
        {
            int score;
            if (title.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                score = 100;
            }
            else if (StartsAWord(title, word))
            {
                score = 60;
            }
            else if (title.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                score = 30;
            }
            else if (StartsAWord(wider, word))
            {
                score = 15;
            }
            else if (wider.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                score = 8;
            }
            // Letters that appear in the title in order get the lowest score, so "tbl" still
            // finds "Table" without outranking any real match.
            else if (words.Length == 1 && word.Length >= 2 && InOrder(title, word))
            {
                score = 4;
            }
            else
            {
                // Minus one drops the entry; any matched entry scores above zero.
                return -1;
            }

            total += score;
        }

        return total;
    }

    private static bool StartsAWord(string text, string word)
    {
        // Every occurrence is tried, since the first may sit mid-word: "tab" in "Stable table"
        // fails at 1 but starts a word at 7.
        for (int index = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
             index >= 0;
             index = text.IndexOf(word, index + 1, StringComparison.OrdinalIgnoreCase))
        {
            // Anything but a letter or digit ends a word, so "break" starts a word in
            // "Page-break".
            if (index == 0 || !char.IsLetterOrDigit(text[index - 1]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool InOrder(string text, string letters)
    {
        int position = 0;
        foreach (char letter in text)
        {
            // A greedy case-insensitive subsequence check: "tbl" matches T, b, l in "Table".
            if (position < letters.Length && char.ToUpperInvariant(letter) == char.ToUpperInvariant(letters[position]))
            {
                position++;
            }
        }

        return position == letters.Length;
    }

    private void Filter()
    {
        Results.Clear();
        foreach (PaletteEntry entry in Search(entries, Query, recentlyRun))
        {
            Results.Add(entry);
        }

        // The top result is selected so Enter runs it; none is selected when nothing matches.
        SelectedEntry = Results.FirstOrDefault();
        // Both derive from Results, whose changes raise no property change of their own.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    /// <summary>Clears the note and filters again whenever the query changes.</summary>
    partial void OnQueryChanged(string value)
    {
        // A note about an unavailable command goes stale once the query changes.
        Message = string.Empty;
        Filter();
    }
}
