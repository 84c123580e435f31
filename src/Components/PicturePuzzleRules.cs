using System;
using System.Collections.Generic;
using System.Linq;

namespace p5r.accessibility.Components;

/// <summary>
/// Turns the picture puzzle's memory blocks into the speech the player
/// hears: which strip is at a slot, how the picture reads from top to
/// bottom, and what happened since the last look. The strips aren't
/// labelled ones and twos in the window, so the mod supplies the words:
/// what each strip looks like and how it lines up with its neighbours.
/// Every puzzle's clues live in <see cref="Murals"/>.
/// </summary>
internal static class PicturePuzzleRules
{
    // Block state codes: choosing a strip, holding one, and solved.
    internal const int Choosing = 10;
    internal const int Holding = 12;
    internal const int Solved = 19;

    /// <summary>
    /// Which way a strip is turned: the mod's word for it.
    /// </summary>
    internal static string TurnWord(int quarters) =>
        ((quarters % 4 + 4) % 4) switch
        {
            1 => "Turned left.",
            2 => "Upside down.",
            3 => "Turned right.",
            _ => "",
        };

    /// <summary>
    /// True when the slot holds its own strip the right way round.
    /// </summary>
    private static bool Home(Board b, int slot) =>
        b.PieceAt[slot] == slot && b.TurnOf(slot) == 0;

    /// <summary>
    /// True once every strip is home and upright.
    /// </summary>
    internal static bool IsWhole(Board b) =>
        b.PieceAt.Length != 0 && Enumerable.Range(0, b.PieceAt.Length)
            .All(s => Home(b, s));

    /// <summary>
    /// How many strips are home and upright.
    /// </summary>
    internal static int InPlace(Board b) =>
        Enumerable.Range(0, b.PieceAt.Length).Count(s => Home(b, s));

    /// <summary>
    /// Which strips this one lines up with: "Joins the left and the
    /// right.", or "Joins both sides." for a strip joined across its row
    /// and nothing above or below. Turned strips don't join, and nothing
    /// joins across a row's end. With the columns unknown (0) the strips
    /// are taken as a single row.
    /// </summary>
    internal static string Seams(int[] pieceAt, int slot) =>
        Seams(new Board(Choosing, 0, 0, pieceAt, -1), slot, 0);

    internal static string Seams(Board b, int slot, int columns)
    {
        int n = b.PieceAt.Length;
        // A neighbour counts only when its slot is on the board, holds the wanted strip and that
        // strip is upright.
        bool Joins(int other, int want) =>
            other >= 0 && other < n && b.PieceAt[other] == want
            && b.TurnOf(want) == 0;
        // An out-of-range slot gives an empty string before PieceAt is indexed.
        if (slot < 0 || slot >= n) return "";
        int c = b.PieceAt[slot];
        // A turned pointed strip joins nothing, even when its neighbours are home.
        if (b.TurnOf(c) != 0) return "";
        // Columns of 0, or as many as the strips or more, read as one row of n.
        int perRow = columns > 0 && columns < n ? columns : n;
        // Left needs both the slot and the strip off the first column, so a strip that starts a
        // picture row never joins leftward wherever it lies. E.g. at five a row, slot 7 holding
        // piece 7 joins left when slot 6 holds piece 6 upright.
        bool left = slot % perRow > 0 && c % perRow > 0
            && Joins(slot - 1, c - 1);
        // Right mirrors left: neither the slot nor the strip may be in the last column.
        bool right = slot % perRow < perRow - 1 && c % perRow < perRow - 1
            && Joins(slot + 1, c + 1);
        // Above and below are checked only with more than one row. With one row perRow equals n,
        // so both stay false.
        bool above = perRow < n && slot >= perRow && c >= perRow
            && Joins(slot - perRow, c - perRow);
        // Below needs a row under both the slot and the strip; a short last row has none under its
        // end.
        bool below = perRow < n && slot + perRow < n
            && c + perRow < n && Joins(slot + perRow, c + perRow);
        // "Joins both sides." is only for exactly left and right. Adding above gives "Joins the
        // left, the right and above."
        if (left && right && !above && !below) return "Joins both sides.";
        var parts = new List<string>();
        if (left) parts.Add("the left");
        if (right) parts.Add("the right");
        if (above) parts.Add("above");
        if (below) parts.Add("below");
        if (parts.Count == 0) return "";
        // Two parts join with "and", more with commas before the last "and", e.g. "Joins the left
        // and below."
        return "Joins " + (parts.Count == 1 ? parts[0]
            : string.Join(", ", parts.Take(parts.Count - 1))
              + " and " + parts[^1]) + ".";
    }

    /// <summary>
    /// How many rows the strips make: 1 when the columns are unknown or
    /// cover every strip.
    /// </summary>
    private static int Rows(Mural? mural, int n) =>
        mural is not null and { Columns: > 0 } && mural.Columns < n
            ? (n + mural.Columns - 1) / mural.Columns
            : 1;

    /// <summary>
    /// A row's name: "Top row", "Bottom row", or "Row 2" of three or more.
    /// </summary>
    private static string RowName(int row, int rows) =>
        rows == 2 ? (row == 0 ? "Top row" : "Bottom row") : $"Row {row + 1}";

    /// <summary>
    /// Where a slot is: "Slot 3" with one row, "Top row, 3" or
    /// "Row 2, 3" with more. Shared by the slot line and the panel.
    /// </summary>
    internal static string SlotName(Mural? mural, int slot, int count)
    {
        // More than one row means the mural is set with Columns above 0, which the null-forgiving
        // reads rely on. E.g. at five a row, slot 7 gives "Bottom row, 3".
        int rows = Rows(mural, count);
        return rows == 1 ? $"Slot {slot + 1}"
            : $"{RowName(slot / mural!.Columns, rows)}, {slot % mural.Columns + 1}";
    }

    /// <summary>
    /// What the pieces are called, for when there's no name for one.
    /// </summary>
    private static string Noun(Mural? mural) => mural?.Piece ?? "strip";

    /// <summary>
    /// A strip's name: its own title when given, else "the strip".
    /// </summary>
    private static string Title(Mural? mural, int p) =>
        mural is not null && p >= 0 && p < mural.Titles.Length
            ? mural.Titles[p] : $"the {Noun(mural)}";

    /// <summary>
    /// "Slot 1: the bird." followed by the strip's turn, what it joins,
    /// and, with hints on, whether it's in place.
    /// <paramref name="withTitle"/> leaves the title off when false.
    /// </summary>
    internal static string SlotLine(Mural? mural, Board b, int slot,
        bool withTitle = true)
    {
        // The slot must be within PieceAt, as it is indexed unchecked.
        int p = b.PieceAt[slot];
        string slotName = SlotName(mural, slot, b.PieceAt.Length);
        // Without a mural the line is just the slot name, e.g. "Slot 3."
        var parts = new List<string>
        {
            withTitle && mural is not null
                ? $"{slotName}: {Title(mural, p)}." : $"{slotName}."
        };
        // Turns are kept per strip, not per slot, so the turn is looked up by the strip in the
        // slot and follows it when it moves.
        string turn = TurnWord(b.TurnOf(p));
        if (turn.Length > 0) parts.Add(turn);
        // Without a mural the columns are 0, so Seams takes one row.
        string joins = Seams(b, slot, mural?.Columns ?? 0);
        if (joins.Length > 0) parts.Add(joins);
        // "In place." only when the slot holds its own strip upright, and never when the mural
        // turns hints off.
        if ((mural?.Hints ?? true) && Home(b, slot)) parts.Add("In place.");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// What the last look at the puzzle adds, or null: the opening line
    /// when play starts, lifting and putting down a strip, moves and
    /// turns, and the finished picture when play ends with every strip
    /// home.
    /// </summary>
    internal static string? Line(Board? before, Board now, Mural? mural)
    {
        // Hints default to on when there's no mural.
        bool hints = mural?.Hints ?? true;
        int n = now.PieceAt.Length;
        // Any state but Choosing or Holding means play isn't running. The finished picture is said
        // only on the look that leaves play with every strip home. Later looks find before out of
        // play too and return null, so it is said once.
        if (now.State is not (Choosing or Holding))
            return before is { State: Choosing or Holding } && IsWhole(now)
                ? mural?.Picture ?? "Picture complete."
                : null;
        // The first look in play, or the first after leaving it, gives the opening line, e.g.
        // "Picture puzzle, 10 tiles in 2 rows. I J K L for the details." then the slot line. With
        // hints on, ", 2 in place" goes before the full stop.
        if (before is not { State: Choosing or Holding } o)
            return "Picture puzzle, " + (Rows(mural, n) > 1
                      ? $"{n} {Noun(mural)}s in {Rows(mural, n)} rows"
                      : $"{n} {Noun(mural)}s")
                  + (hints ? $", {InPlace(now)} in place" : "")
                  + ". I J K L for the details. "
                  + SlotLine(mural, now, now.Cursor);
        (int a, int b) = (o.State, now.State);
        // Without a mural, or with Held outside the titles, this says "Holding the strip."
        if (a == Choosing && b == Holding)
            return $"Holding {Title(mural, now.Held)}.";
        // E.g. "Put down. 3 of 5 in place."
        if (a == Holding && b == Choosing)
            return "Put down." + (hints ? $" {InPlace(now)} of {n} in place." : "");
        // State changes are checked first, so a look that lifts or puts down a strip and also
        // moves the cursor is reported only as the lift or put-down. Likewise a move wins over a
        // turn, and the slot line already carries the strip's turn.
        bool moved = now.Cursor != o.Cursor
            || !now.PieceAt.SequenceEqual(o.PieceAt);
        // While a strip is held the slot line leaves the title off.
        if (moved)
            return SlotLine(mural, now, now.Cursor, now.State == Choosing);
        // A turn of any strip is noticed, but the answer speaks of the strip at the cursor.
        if (Enumerable.Range(0, n).Any(p => now.TurnOf(p) != o.TurnOf(p)))
        {
            int p = now.PieceAt[now.Cursor];
            // An upright strip says "Upright." rather than nothing, so a turn back to upright is
            // still heard.
            var said = new List<string>
            {
                TurnWord(now.TurnOf(p)) is { Length: > 0 } w ? w : "Upright."
            };
            string joins = Seams(now, now.Cursor, mural?.Columns ?? 0);
            if (joins.Length > 0) said.Add(joins);
            if (hints && Home(now, now.Cursor)) said.Add("In place.");
            return string.Join(" ", said);
        }
        // Nothing changed since the last look, so there is nothing to say.
        return null;
    }

    /// <summary>
    /// The details panel for the pointed strip: what it shows and its
    /// edges when the puzzle has clues, then its slot line, then every
    /// slot's strip row by row, with the place count when hints are on.
    /// </summary>
    internal static List<(string Text, string[] Alternatives)> PanelRows(
        Board now, Mural? mural)
    {
        var rows = new List<(string Text, string[] Alternatives)>();
        // Here n is the strip at the cursor; count holds the number of slots. The cursor must be a
        // valid slot, as it is indexed unchecked.
        int i = now.Cursor, n = now.PieceAt[i], count = now.PieceAt.Length;
        // For a turned strip the show row leads with the turn, e.g. "Upside down. Upright, it
        // shows: ...".
        string turn = TurnWord(now.TurnOf(n));
        // Only Shows bounds the piece. LeftEdges and RightEdges are indexed with the same n, so
        // they must be at least as long as Shows.
        if (mural is not null && n < mural.Shows.Length)
        {
            // What the strip shows, its turn first, then its edges.
            string show = turn.Length > 0
                ? turn + " Upright, it shows: " + mural.Shows[n]
                : mural.Shows[n];
            rows.Add((show, [show]));
            var edges = new List<string>
            {
                "Left edge: " + mural.LeftEdges[n] + ".",
                "Right edge: " + mural.RightEdges[n] + "."
            };
            // Top and bottom edges are added only when the mural has them and they cover this
            // strip.
            if (mural.TopEdges is { } tops && n < tops.Length)
                edges.Add("Top edge: " + tops[n] + ".");
            if (mural.BottomEdges is { } bottoms && n < bottoms.Length)
                edges.Add("Bottom edge: " + bottoms[n] + ".");
            // The edges row offers each edge as its own alternative.
            rows.Add((string.Join(" ", edges), edges.ToArray()));
        }
        // The pointed strip's slot line, then which strips are laid where,
        // then the place count when hints are on.
        string head = SlotLine(mural, now, i);
        rows.Add((head, [head]));
        // Each slot's name carries its strip's turn, lowercased and without its full stop, e.g.
        // "the bird, upside down".
        string[] names = Enumerable.Range(0, count).Select(s =>
        {
            int p = now.PieceAt[s];
            string t = TurnWord(now.TurnOf(p));
            return t.Length > 0
                ? $"{Title(mural, p)}, {t.TrimEnd('.').ToLowerInvariant()}"
                : Title(mural, p);
        }).ToArray();
        int rowCount = Rows(mural, count);
        // With rows, the first row name is lowercased as it follows "So far,". Each row takes
        // Columns names in slot order, and a short last row takes what is left. E.g. "So far, top
        // row: a, b. Bottom row: c."
        string so = rowCount == 1
            ? "So far: " + string.Join(", ", names) + "."
            : "So far, " + string.Join(" ", Enumerable.Range(0, rowCount)
                .Select(r => (r == 0 ? RowName(r, rowCount).ToLowerInvariant()
                                 : RowName(r, rowCount))
                    + ": "
                    + string.Join(", ", names.Skip(r * mural!.Columns)
                        .Take(mural.Columns)) + ".")
                .ToArray());
        // The alternatives are each slot's name and the count, without the row names.
        var sayable = names.ToList();
        if (mural?.Hints ?? true)
        {
            string inPlace = $"{InPlace(now)} of {count} in place.";
            so += " " + inPlace;
            sayable.Add(inPlace);
        }
        rows.Add((so, sayable.ToArray()));
        return rows;
    }

    /// <summary>
    /// Each puzzle's clues by puzzle id: the strips' titles, what each
    /// shows, what each edge holds, and the finished picture.
    /// </summary>
    internal static readonly Dictionary<int, Mural> Murals = new()
    {
        [10] = new(
            ["the bird", "the throne", "the staff",
             "two men in suits", "one man in a suit"],
            [
                "Mostly bare papyrus. At the top, a kneeling figure in white "
                + "raises both hands to a teal sacred tree. At the bottom, a "
                + "large dark bird with a green and red crest and red, green "
                + "and blue tail feathers stands facing right.",
                "A woman with long orange hair and glasses, a snake on her "
                + "crown, sits on a throne with a red back and a blue and "
                + "yellow patterned side, on a white step with a striped base. "
                + "She holds her hands out to the right. A row of small "
                + "seated figures holding ankhs runs along the top.",
                "A hand with a gold bracelet grips a tall dark staff that "
                + "stands on the end of the white step. Columns of "
                + "hieroglyphs above.",
                "Two bird-headed men in black suits and ties walk to the "
                + "left. Hieroglyphs above them.",
                "One more bird-headed man in a black suit walks to the left, "
                + "at the back of the line. Hieroglyphs above him, bare "
                + "papyrus behind him.",
            ],
            [
                "bare papyrus",
                "columns of hieroglyphs, the throne's red back just inside",
                "her arm reaching in to the staff",
                "the front man's arm reaching out",
                "his hand reaching forward",
            ],
            [
                "the bird's beak, facing right",
                "her hands held out, the white step going on",
                "a dark blue sleeve holding up a small white tablet",
                "the second man's back and a third man's hand",
                "bare papyrus, the end of the picture",
            ],
            "Picture complete. A woman with long orange hair and glasses, "
            + "a snake on her crown, sits on a throne holding a tall staff, "
            + "a large dark bird before her. Three bird-headed men in black "
            + "suits walk up to her from the right, the first holding up a "
            + "tablet. Above, a kneeling figure offers to a sacred tree, and "
            + "a row of seated figures with ankhs runs along the top."),

        [11] = new(
            ["the girl's back", "the girl's head", "the high heels",
             "the sun", "the car's front", "the woman's head",
             "the car's door", "the crossing signal"],
            [
                "Wide at the bottom, narrow at the top. Bare papyrus at the "
                + "left end of the picture, one small hieroglyph near the "
                + "top. At the bottom, the back of a small kneeling girl: "
                + "long orange hair over a white dress with a gold belt, on "
                + "the end of a white step.",
                "Wide at the top, narrow at the bottom. Columns of "
                + "hieroglyphs across the top. Below, the kneeling girl's "
                + "bowed head, a gold band in her orange hair, both hands "
                + "over her face.",
                "Wide at the bottom, narrow at the top. A column of "
                + "hieroglyphs at the top, then rays of light. At the left, "
                + "the girl's hands and knees at the end of the step; in the "
                + "middle, a woman's foot in a high heel kicked up behind "
                + "her, and lower down her other foot in a high heel.",
                "Wide at the top, narrow at the bottom. A pale round sun at "
                + "the top, its rays fanning down. Below, the woman's dark "
                + "legs, bent as she leaps.",
                "Wide at the bottom, narrow at the top. The woman's body in "
                + "a short dark dress, leaning far forward, a white strap "
                + "flying behind her. Below, the front of a dark car: its "
                + "headlight and front wheel.",
                "Wide at the top, narrow at the bottom. The woman's head at "
                + "the top: short teal hair, glasses, both arms stretched "
                + "out ahead of her, yellow caution tape behind her. Below, "
                + "the car's dark hood.",
                "Wide at the bottom, narrow at the top. A strip of yellow "
                + "CAUTION KEEP OUT tape, the grey post of a crossing "
                + "signal, and the dark car's windscreen and door; yellow "
                + "and black hazard stripes along the bottom.",
                "Wide at the top, narrow at the bottom. A crossing signal "
                + "showing a red standing figure, yellow CAUTION KEEP OUT "
                + "tape crossed behind it, and below, narrowing into the "
                + "corner, the back of the dark car.",
            ],
            [
                "bare papyrus, the end of the picture",
                "her orange hair falling down her back",
                "the girl's hands and knees on the step",
                "a dark leg kicked up, the sun's rays",
                "her legs bent behind her",
                "her body leaning forward over the car",
                "the car's hood and caution tape",
                "the car's dark roof and the signal's post",
            ],
            [
                "the girl's long orange hair and white dress",
                "her hands at her face, hieroglyphs above",
                "a dark leg reaching up to the right",
                "her hips in the dark dress",
                "her shoulder and the car's dark hood",
                "her outstretched hands, a strip of caution tape",
                "the car's roof and the signal's post",
                "the end of the picture",
            ],
            "Picture complete. A small girl with long orange hair kneels "
            + "on a white step at the left, her face hidden in her hands. "
            + "Under a pale sun, a woman with short teal hair and glasses, "
            + "in a short dark dress and high heels, leaps forward through "
            + "the air in front of a dark car, her arms stretched out. On "
            + "the right, a crossing signal shows a red figure, and yellow "
            + "CAUTION KEEP OUT tape crosses the scene. Columns of "
            + "hieroglyphs above the girl.")
        { Hints = false },

        [12] = new(
            ["the rainbow wing's tip", "the girl's head", "the woman's head",
             "the papers", "the purple wing's end", "the computer",
             "the girl", "the dark trousers", "the office chair", "the desk"],
            [
                "The dark border down the left side, and the curled tip of a "
                + "great rainbow wing: long feathers in blue, yellow and red, "
                + "hanging down and curling at the end.",
                "The rainbow wing spread along the top, a column of "
                + "hieroglyphs, and at the bottom right a small girl's head: "
                + "orange hair with a gold band, looking up.",
                "A short column of hieroglyphs. A woman with short dark hair "
                + "and glasses looks back over her shoulder, in a dark "
                + "sleeveless top, a stack of papers under her arm. At the "
                + "bottom left, the girl's hand holds the hem of the woman's "
                + "top.",
                "A purple and teal wing spread along the top. Below, the end "
                + "of the stack of papers, and the top of a blue office "
                + "chair's back.",
                "The end of the purple wing, its long feathers hanging down "
                + "and curling, and the dark border down the right side.",
                "The dark border down the left side, the last red feathers "
                + "of the rainbow wing at the top, and a computer monitor on "
                + "a desk: a pink cat-faced sticker on it, a little dark "
                + "creature beside it, cables in purple and yellow.",
                "The edge of the monitor, the end of the hieroglyph column, "
                + "and the girl in a long white dress with a gold belt, long "
                + "orange hair down her back, her arms reaching up; bare "
                + "feet.",
                "The girl's wide white sleeve, and the woman's long legs in "
                + "dark trousers, high heels.",
                "A blue office chair on wheels, its seat and armrest, a wisp "
                + "of purple feather above.",
                "A desk on a blue stand, the purple wing's last feathers over "
                + "it, and the dark border down the right side.",
            ],
            [
                "the dark border, the edge of the picture",
                "the rainbow wing's feathers",
                "the girl's head, her hand reaching up",
                "the woman's arm and papers",
                "the purple wing",
                "the dark border, the edge of the picture",
                "the side of the monitor",
                "the girl's white dress",
                "the woman's back heel",
                "the chair's armrest",
            ],
            [
                "the wing's feathers spreading on, yellow and red",
                "the wing's end, bare papyrus",
                "the stack of papers going on",
                "the purple wing's feathers going on",
                "the dark border, the edge of the picture",
                "the monitor going on",
                "the girl's wide white sleeve",
                "the woman's back heel",
                "the desk's edge",
                "the dark border, the edge of the picture",
            ],
            "Picture complete. A small girl with long orange hair, in a "
            + "long white dress, holds on to the dark top of a woman with "
            + "short dark hair and glasses, who looks back at her over her "
            + "shoulder, a stack of papers under her arm. Behind the girl, a "
            + "computer on a desk; behind the woman, a blue office chair "
            + "and a desk. A rainbow wing spreads over the girl, a purple "
            + "wing over the woman, and columns of hieroglyphs stand "
            + "between them.")
        {
            // Ten tiles at five a row make two rows, so slots read as "Top row, 3" and Seams
            // checks above and below. TopEdges and BottomEdges hold one entry per tile.
            Columns = 5,
            Hints = false,
            Piece = "tile",
            TopEdges = ["the top of the frame", "the top of the frame",
                "the top of the frame", "the top of the frame",
                "the top of the frame", "the rainbow wing's red feathers",
                "the girl's head and the hieroglyphs",
                "the woman's waist, the girl's hand on her top",
                "the chair's back rising",
                "the purple wing's feathers hanging down"],
            BottomEdges = ["the wing's last red feathers by the border",
                "the hieroglyphs going on down, the girl's orange hair and shoulders",
                "the woman's waist and dark trousers",
                "the chair's back going down",
                "the wing's feathers hanging over a desk",
                "the bottom of the frame", "the bottom of the frame",
                "the bottom of the frame", "the bottom of the frame",
                "the bottom of the frame"],
        },
    };

    /// <summary>
    /// The picture puzzle's state, as one value.
    /// </summary>
    /// <param name="State">The block's state code.</param>
    /// <param name="PuzzleId">Which puzzle is being played.</param>
    /// <param name="Cursor">The slot being pointed at.</param>
    /// <param name="PieceAt">Which strip is in each slot.</param>
    /// <param name="Held">The strip being moved, or -1 for none.</param>
    /// <param name="Turn">
    /// Each strip's turn in quarter-turns: 0 upright, 1 turned left,
    /// 2 upside down, 3 turned right. Null when not known, which reads as
    /// every strip upright.
    /// </param>
    internal readonly record struct Board(
        int State, int PuzzleId, int Cursor, int[] PieceAt, int Held,
        int[]? Turn = null)
    {
        /// <summary>
        /// The uint cast also sends negative pieces, such as a Held of -1, to 0. A missing or short
        /// Turn array reads as upright instead of throwing.
        /// </summary>
        internal int TurnOf(int piece) =>
            Turn is not null && (uint)piece < Turn.Length ? Turn[piece] : 0;
    }

    /// <summary>
    /// One picture puzzle's clues: what each strip is called and shows,
    /// what its edges hold, and the finished picture.
    /// </summary>
    internal sealed record Mural(
        string[] Titles, string[] Shows, string[] LeftEdges,
        string[] RightEdges, string Picture)
    {
        /// <summary>
        /// How many pieces make a row. 0 means unknown, and the pieces are
        /// read as a single row.
        /// </summary>
        internal int Columns { get; init; }

        /// <summary>
        /// Whether placing a piece says when it's in place and how many
        /// are.
        /// </summary>
        internal bool Hints { get; init; } = true;

        /// <summary>
        /// What the pieces are called when there's no name for one: "strip",
        /// or "tile" where the pieces aren't strips at all.
        /// </summary>
        internal string Piece { get; init; } = "strip";

        /// <summary>
        /// What each piece's top edge holds, for puzzles with rows. Null
        /// elsewhere.
        /// </summary>
        internal string[]? TopEdges { get; init; }

        /// <summary>
        /// What each piece's bottom edge holds, for puzzles with rows. Null
        /// elsewhere.
        /// </summary>
        internal string[]? BottomEdges { get; init; }
    }
}
