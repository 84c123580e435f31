/*
 * Polls the Metaverse Den movie viewer's task every 40 ms on a background thread and speaks the
 * current category, arc or movie as the cursor moves. Each pass reads the task's work block,
 * detects step changes, and compares the card, category and arc against local trackers so that
 * only changes are spoken. Movie lines draw on the ID and count tables in the work block,
 * DenShared flag checks, the title table and a price table that is reached through a pointer
 * stored in the work block. The purchase step hands its answer short to DenShared.Answer. The side
 * panel follows the selected movie and is cleared on layer changes or when the task disappears.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// The Metaverse Den's movie viewer (MYP_VIDEO_VIEWER_PROC). Three layers: the categories, the
// category's story arcs, then the movies in that arc - read straight from the open task.
internal sealed class DenMovies
{
    /// <summary>
    /// Found by name on every pass; when it is missing, all trackers reset.
    /// </summary>
    private const string TaskName = "MYP_VIDEO_VIEWER_PROC";
    /// <summary>
    /// Used only for messages: index 0 is the purchase question and 1 + movie ID is a movie's
    /// description.
    /// </summary>
    private const string ResTaskName = "MYP_VIDEO_VIEWER_RES_PROC";

    /// <summary>
    /// Step values are matched against the short at byte OffStep; the Off values are byte offsets
    /// halved to index the ten-short buffer, so OffArc 16 is w[8].
    /// </summary>
    private const int StepCategories = 11, StepArcs = 15, StepCards = 18, StepBuy = 21, OffStep = 2;
    private const int OffCard = 12, OffCategory = 14, OffArc = 16, OffAnswer = 18;

    // Every list's movie IDs, packed as shorts: category * 11 + arc, 90 slots each.
    private const int OffIds = 5996, ListLength = 90;
    // The per-list movie counts, one short each.
    private const int OffCounts = 11936;
    /// <summary>
    /// Holds a pointer to the per-movie records Price reads; unlike the image viewer, prices are
    /// reached through the work block.
    /// </summary>
    private const int OffTable = 12304;
    /// <summary>
    /// Each movie record is 28 bytes, with its price short 6 bytes in.
    /// </summary>
    private const int MovieStride = 28;
    /// <summary>
    /// Each is passed to DenShared.Bit with a movie ID to test that movie's unlocked, owned or seen
    /// state.
    /// </summary>
    private const int Unlocked = 42846096, Owned = 42846080, Seen = 42846144;
    private const int ResOffMessages = 0x3b8;
    /// <summary>
    /// Three categories times 11 arcs gives the 33 lists that Count and MovieAt accept.
    /// </summary>
    private const int ArcsPerCategory = 11;

    private const string Look = "MOVIE in huge red and black letters at the top left over a wall of old TV screens, the three categories in ransom-note letters below, and Joker seated on a red sofa at the bottom left.";

    internal DenMovies() =>
        new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.DenMovies" }.Start();

    private static readonly (string Name, string Description)[] Categories =
    [
        ("Archive", "View various scenes from the game."),
        ("PV", "View the anime PV."),
        ("Special", "View bonus videos."),
    ];

    /// <summary>
    /// Spoken at the arc step whatever the category; only ListName limits arc names to Archive.
    /// </summary>
    private static readonly string[] Arcs =
    [
        "Prologue", "Kamoshida Arc", "Madarame Arc", "Kaneshiro Arc", "Futaba Arc", "Okumura Arc",
        "Niijima Arc", "Shido Arc", "Yaldabaoth Arc", "Maruki Arc", "Showtime",
    ];

    // Only the Archive category names its lists by arc; the others use the category's name.
    private static string ListName(int category, int arc)
    {
        // The uint cast folds negative arcs into the fallback; an invalid category yields an empty
        // string.
        if (category != 0 || (uint)arc >= (uint)Arcs.Length)
            return (uint)category >= (uint)Categories.Length ? "" : Categories[category].Name;
        return Arcs[arc];
    }

    private unsafe void Poll()
    {
        // lastGroup tracks the arc here; -1 means nothing announced yet.
        nint prev = 0; int lastStep = -1, lastCategory = -1, lastGroup = -1, lastCard = -1;
        int lastList = -1, lastQuestionCategory = -1, lastAnswer = -1;
        bool firstOpen = false;
        var w = stackalloc short[10];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                // Task gone or unreadable: clear the panel once and forget everything so the next
                // opening starts fresh.
                if (work == 0 || !Utils.TryReadRaw(work, w, 20))
                {
                    if (prev != 0) MenuPanel.Clear(this);
                    prev = 0; lastStep = lastCategory = lastGroup = lastCard = -1; lastList = lastQuestionCategory = lastAnswer = -1; continue;
                }
                // A changed work address counts as a fresh opening and re-arms the opening line.
                if (work != prev) { prev = work; lastStep = lastCategory = lastGroup = lastCard = -1; lastList = lastQuestionCategory = lastAnswer = -1; firstOpen = true; }
                int step = (ushort)w[OffStep / 2];
                int card = w[OffCard / 2], category = w[OffCategory / 2], arc = w[OffArc / 2];

                // Re-entering a layer forgets its last item so the current choice is spoken again;
                // the answer trackers reset on any step change.
                if (step != lastStep)
                {
                    lastStep = step;
                    lastQuestionCategory = lastAnswer = -1;
                    if (step == StepCategories) { lastCategory = lastGroup = lastList = -1; MenuPanel.Clear(this); }
                    if (step == StepArcs) { lastGroup = lastList = -1; MenuPanel.Clear(this); }
                    if (step == StepCards) lastCard = -1;
                }

                if (step == StepCategories)
                {
                    if ((uint)category >= (uint)Categories.Length || category == lastCategory) continue;
                    lastCategory = category;
                    string said = $"{Categories[category].Name}, {category + 1} of {Categories.Length}. {Categories[category].Description}";
                    // Only the first category spoken after opening carries the title, purpose and
                    // medals.
                    if (firstOpen) { firstOpen = false; said = Looks.After(OpenLine() + " " + said, "den.movie", Look); }
                    Speech.SayAsync(said, true);
                }
                else if (step == StepArcs)
                {
                    // Only the arc index is range-checked here, against the shared Arcs list.
                    if ((uint)arc >= (uint)Arcs.Length || arc == lastGroup) continue;
                    lastGroup = arc;
                    // Category 2, arc 4 gives list 2 * 11 + 4 = 26.
                    int list = category * ArcsPerCategory + arc;
                    var (any, unseen) = ListState(work, list);
                    Speech.SayAsync($"{(any ? Arcs[arc] : "???")}, {arc + 1} of {Arcs.Length}{(unseen ? ", new" : "")}.", true);
                }
                else if (step == StepCards)
                {
                    // For list 26 the count is read at byte 11936 + 26 * 2 = 11988.
                    int list = category * ArcsPerCategory + arc, count = Count(work, list);
                    if (count <= 0 || (uint)card >= (uint)count) continue;
                    // Cards stay below 90, so list * 1000 + card stays unique, e.g. 26003 for list
                    // 26, card 3.
                    int key = list * 1000 + card;
                    if (key == lastCard) continue;
                    lastCard = key;
                    if (!(MovieAt(work, list, card) is int movie)) continue;
                    string said = CardLine(work, movie, card, count);
                    // The list's name leads only when the list changed since the last movie
                    // spoken.
                    if (list != lastList)
                        said = $"{ListName(category, arc)}. " + said;
                    lastList = list;
                    Speech.SayAsync(said, true);
                    OfferPanel(movie);
                }
                else if (step == StepBuy)
                {
                    short a = 0;
                    if (!Utils.TryReadRaw(work + OffAnswer, &a, 2)) continue;
                    int list = category * ArcsPerCategory + arc;
                    // DenShared.Answer decides from the answer and both trackers whether to speak;
                    // the question is built only through the lambda.
                    string? text = DenShared.Answer(a, ref lastAnswer, ref lastQuestionCategory, () => QuestionLine(work, list, card));
                    if (text != null) Speech.SayAsync(text, true);
                }
            }
            catch (Exception e) { Utils.LogError($"[DenMovies] poll failed: {e.GetType().Name}: {e.Message}"); Thread.Sleep(1000); }
        }
    }

    private static string OpenLine()
    {
        string line = "Movie.";
        line += " Buy and view movies.";
        string medals = DenShared.MedalsLine();
        if (medals is { Length: > 0 }) line += " " + medals;
        return line;
    }

    private static unsafe int Count(nint work, int list)
    {
        ushort count = 0;
        // Rejects lists outside 0 to 32, failed reads and counts above 90, so cards below the
        // result are always valid slots.
        if (list is < 0 or >= 33 || !Utils.TryReadRaw(work + OffCounts + list * 2, &count, 2) || count > ListLength)
            return 0;
        return count;
    }

    // Movie IDs of 512 and above are not real movies.
    private static unsafe int? MovieAt(nint work, int list, int card)
    {
        ushort v = 0;
        if (list is < 0 or >= 33 || card is < 0 or >= ListLength) return null;
        // For list 26, card 3 the ID is read at byte 5996 + (26 * 90 + 3) * 2 = 10682.
        if (!Utils.TryReadRaw(work + OffIds + (list * ListLength + card) * 2, &v, 2) || v >= 512) return null;
        return v;
    }

    private static (bool Any, bool Unseen) ListState(nint work, int list)
    {
        bool any = false, unseen = false;
        // Only unlocked movies set either flag, so locked unseen movies never mark an arc as new.
        for (int n = Count(work, list), i = 0; i < n; i++)
            if (MovieAt(work, list, i) is int movie && DenShared.Bit(Unlocked, movie))
            {
                any = true;
                if (!DenShared.Bit(Seen, movie)) unseen = true;
            }
        return (any, unseen);
    }

    private static unsafe int? Price(nint work, int movie)
    {
        nint table = 0;
        ushort price = 0;
        // The pointer must be at least 65536; movie 4's price is read at table + 4 * 28 + 6 =
        // table + 118, and values above 9999 give null.
        return Utils.TryReadRaw(work + OffTable, &table, 8) && table >= 65536
            && Utils.TryReadRaw(table + movie * MovieStride + 6, &price, 2) && price <= 9999 ? price : null;
    }

    private static string? Title(int movie)
    {
        var t = MypTables.Names("mypVideoNameTable.mtd");
        // Missing or empty titles give null so callers can substitute.
        return movie < t.Length && t[movie].Length > 0 ? t[movie] : null;
    }

    // "Title, 1 of 6, price" - owned and new in words.
    private static string CardLine(nint work, int movie, int card, int count)
    {
        // Locked movies reveal only their position, e.g. "???, 2 of 6."
        if (!DenShared.Bit(Unlocked, movie)) return $"???, {card + 1} of {count}.";
        var parts = new List<string> { Title(movie) ?? "???", $"{card + 1} of {count}" };
        bool priced = false;
        if (DenShared.Bit(Owned, movie)) parts.Add("owned");
        else if (Price(work, movie) is { } price) { parts.Add($"{price} P Medals"); priced = true; }
        if (!DenShared.Bit(Seen, movie)) parts.Add("new");
        // Owned movies are never priced, and only a priced line appends DenShared.YouHave.
        return string.Join(", ", parts) + "." + (priced ? DenShared.YouHave() : "");
    }

    // The purchase question, led by the movie's title and price.
    private static string QuestionLine(nint work, int list, int card)
    {
        string said = DenShared.Message(ResTaskName, ResOffMessages, 0, null) ?? "Purchase this movie?";
        // Without a readable movie ID the bare question is spoken.
        if (MovieAt(work, list, card) is not int movie) return said;
        string title = Title(movie) ?? "";
        return Price(work, movie) is { } price ? $"{title}, {price} P Medals. {said}" : title + ". " + said;
    }

    // The selected movie's description and the medals line.
    private void OfferPanel(int movie)
    {
        var rows = new List<Battle.PanelCursor.Row>();
        // Locked movies get no description row.
        string description = DenShared.Bit(Unlocked, movie) ? DenShared.Message(ResTaskName, ResOffMessages, 1 + movie, null) ?? "" : "";
        if (description.Length > 0) rows.Add(new(description, [description]));
        string medals = DenShared.MedalsLine();
        if (medals is { Length: > 0 }) rows.Add(new(medals, [medals]));
        if (rows.Count > 0)
        {
            // Keyed by movie ID; with no rows the panel is cleared instead.
            MenuPanel.Set(this, $"den.movie.{movie}", rows, null, false);
            return;
        }
        MenuPanel.Clear(this);
    }
}
