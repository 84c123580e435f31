/*
 * A background poll watches the book menu's task memory. When the cursor row changes or the menu
 * is newly opened, it builds one spoken line from the entry under the cursor and mirrors that line
 * as rows in the menu panel. Poll owns all the changing state: it reads the task's state,
 * category, item count and two cursor values at fixed offsets. It forgets the last row whenever
 * the task is gone or leaves its input state, so the next opening starts fresh. Intro, Progress
 * and Sentences only shape text, while Offer and Withdraw keep the panel in step with what was
 * spoken.
 */
using System.Text.RegularExpressions;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads a book, a video or a retro game aloud as the cursor lands on one: its name, its place in
/// the list, how far you've got and its description. The first row after the menu opens is led by
/// the library's own name, and an empty library says so once. The same lines are offered in the
/// menu panel for reading piece by piece.
/// </summary>
internal class BookMenu
{
    private const string TaskName = "cmp_book";
    private const int BookFunction = 0xBE8DF0;
    private const int StateInput = 4;
    /// <summary>
    /// Values of the category word read at offset 0x4. Any other value gets no intro and the book
    /// wording.
    /// </summary>
    private const int Books = 0, Games = 1, Videos = 2;

    private const string BookLook = "READING in huge hand-cut letters at the top left; the books in a black list, each with a white bookmark icon per sitting, and the description on a white card below right.";
    private const string VideoLook = "RENTAL VIDEO VIEWING in huge hand-cut letters at the top left, \"What to watch…?\" under it; the discs in a black list, each with a white disc icon per sitting, and the description on a white card below right.";
    private const string GameLook = "RETRO GAME in huge hand-cut letters at the top left, \"What should I play…?\" under it; the games in a black list, a little orange console beside each and a TV screen icon per session, and the description on a white card below right.";

    private readonly Thread _thread;
    /// <summary>
    /// Offer sets this and Withdraw clears it, so the panel is cleared only after this menu filled
    /// it. Only the poll thread touches it.
    /// </summary>
    private bool _panelUp;

    internal BookMenu()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.BookMenu" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        byte state = 0;
        int total = 0, category = 0;
        int lastFocus = -1;
        short lastClick = 0, lastFocusClick = 0;
        nint lastWork = 0;
        // The row under the cursor is read as four 16-bit fields: item id first, half sittings
        // done third and total sittings fourth. The second field is not used.
        var entry = stackalloc ushort[4];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) { continue; }

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, BookFunction));
                if (work == 0 || !Utils.TryReadRaw(work + 0x2, &state, 1)) { lastFocus = -1; lastWork = 0; Withdraw(); continue; }
                // Leaving the input state forgets the last row and work address, so coming back
                // announces the row again with its intro.
                if (state != StateInput) { lastFocus = -1; lastWork = 0; Withdraw(); continue; }
                if (!Utils.TryReadRaw(work + 0x4, &category, 4)
                    || !Utils.TryReadRaw(work + 0x1010, &total, 4)
                    || !Utils.TryReadRaw(work + 0x17A0, &lastFocusClick, 2)
                    || !Utils.TryReadRaw(work + 0x17A4, &lastClick, 2)) { continue; }

                // A new work address counts as a new opening. It forces the row to be spoken even
                // when the cursor index equals the last one.
                var fresh = work != lastWork;
                if (total == 0 && fresh) // the empty-library line is spoken once per opening
                {
                    lastWork = work; lastFocus = -1; Withdraw();
                    Speech.SayAsync(Intro(category, category == Games ? "No games." : category == Videos ? "No discs." : "No books."));
                    continue;
                }

                // The cursor row is the sum of the values read at 0x17A0 and 0x17A4.
                var focus = lastClick + lastFocusClick;
                if (!fresh && focus == lastFocus) { continue; }
                // The uint cast also rejects a negative focus, and a total above 200 is treated as
                // unreadable. For example, focus 3 reads 8 bytes at work + 0x10 + 3 * 0x20, which
                // is work + 0x70.
                if (total <= 0 || total > 200 || (uint)focus >= (uint)total) { continue; }
                if (!Utils.TryReadRaw(work + 0x10 + focus * 0x20, entry, 8)) { continue; }
                // The last work address and row are stored only after the entry read succeeds, so
                // a failed read is retried on the next tick.
                lastWork = work;
                lastFocus = focus;

                var name = ItemText.ItemName(entry[0]) ?? Fallback(category);
                var progress = Progress(category, entry[2], entry[3]);
                var about = ItemText.ItemDescription(entry[0]);
                // For example, the third of 12 rows becomes "Name, 3 of 12, progress." with the
                // description after it.
                var rest = name + ", " + (focus + 1) + " of " + total + ", " + progress + ".";
                if (about != null) { rest += " " + about; }
                if (fresh) { rest = Intro(category, rest); }
                Speech.SayAsync(rest);
                Offer(work, focus, name, (focus + 1) + " of " + total, progress, about);
            }
            catch (Exception ex)
            {
                Utils.LogError("[Book] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The library's own name ahead of its first row: the shelf's words are too terse to start from.</summary>
    private static string Intro(int category, string rest)
    {
        // An unknown category gets an empty key, so the row text comes back unchanged. Otherwise
        // the place name is put in front and Looks.After receives the key and the screen
        // description.
        var (place, look, key) = category switch
        {
            Books => ("Reading. What should I read?", BookLook, "books"),
            Videos => ("Rental video. What to watch?", VideoLook, "videos"),
            Games => ("Retro game. What should I play?", GameLook, "retro_games"),
            _ => ("", "", ""),
        };
        return key.Length > 0 ? Looks.After(place + " " + rest, key, look) : rest;
    }

    private static string Fallback(int category) => category == Games ? "Game" : category == Videos ? "Disc" : "Book";

    private void Offer(nint work, int index, string name, string place, string progress, string about)
    {
        // The first row keeps the name and the position as separate pieces. Progress and
        // description rows are added only when they have text.
        var rows = new List<PanelCursor.Row> { new(name + ", " + place + ".", name, place) };
        if (progress.Length > 0) { rows.Add(new(progress + ".", progress)); }
        if (about != null && about.Length > 0) { rows.Add(new(about, Sentences(about))); }
        // The key holds the work address and the row index, so each row of each opening gets its
        // own panel entry.
        MenuPanel.Set(this, $"book.{work:X}.{index}", rows);
        _panelUp = true;
    }

    private void Withdraw() { if (!_panelUp) { return; } MenuPanel.Clear(this); _panelUp = false; }

    /// <summary>
    /// Splits after a ., ! or ? that is followed by whitespace. Text with no such break comes back
    /// as one piece.
    /// </summary>
    private static string[] Sentences(string text) =>
        Regex.Split(text, @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToArray() switch { { Length: 0 } => new[] { text }, var s => s };

    /// <summary>Where you are with a book, game, or video, counted in half sittings.</summary>
    internal static string Progress(int category, int halves, int sittings)
    {
        // With no sittings count the result is empty, so Offer adds no progress row.
        if (sittings <= 0) { return ""; }
        if (halves >= sittings * 2) { return category == Games ? "cleared" : category == Videos ? "watched" : "finished"; }
        if (halves == 0 && category == Videos) { return "not watched yet"; }
        // For example, a book with 3 halves of 4 sittings gives "1 and a half of 4 bookmarks
        // read". With 8 or more halves it is "finished" instead.
        var n = (halves / 2) + (halves % 2 == 1 ? " and a half" : "");
        return category == Videos ? $"{n} of {sittings} sittings watched"
            : category == Games ? $"{n} of {sittings} {(sittings == 1 ? "session" : "sessions")} played"
            : category == Books ? $"{n} of {sittings} bookmarks read"
            : $"{n} of {sittings} done";
    }
}
