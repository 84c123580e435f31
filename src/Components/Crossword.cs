/*
 * A background thread reads the crossword task's work area every 40 ms and speaks the square or
 * letter tile under the cursor whenever it changes, with an introduction the first time it sees a
 * given work area. Each pass copies the whole area into one stack buffer. Grid reads only that
 * copy, so every value in a pass comes from the same moment. The puzzle's question and clue words
 * are loaded once per work area through two pointers held in it. Whenever the board changes, the
 * panel rows are rebuilt. seenWork, line, sig and puzzle carry state from one pass to the next.
 */
using System.Text;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>The crossword puzzle, which the game scopes as "cross_word": the grid, the question and the twenty letter tiles. State 6 is the cursor on the grid and 7 the cursor on the tiles; only those two are read.</summary>
internal sealed class Crossword
{
    private const string TaskName = "cross_word";
    private const int StateGrid = 6, StateTiles = 7, Side = 10, TileCount = 20, TileColumns = 5, MaxPuzzle = 37;
    /// <summary>
    /// Covers everything read: the cells end at 0x44 + 100 * 14 = 0x5BC, and the last tile's glyph
    /// ends at 0x5C2 + 19 * 4 + 4 = 0x612, just inside 0x614.
    /// </summary>
    private const int Read = 0x614;
    /// <summary>
    /// In each 14-byte cell, byte 5 is the tile index, bytes 10 and 11 are the clue word index and
    /// byte 13 is 1 for a playable square.
    /// </summary>
    private const int Cells = 0x44, CellSize = 14;
    private const int TileColumn = 0x5BE, TileRow = 1472, Tiles = 0x5C2;
    private const int DatPointer = 0xF50, BmdPointer = 0xF60;
    /// <summary>
    /// Word entries in the puzzle data lie 24 bytes apart from this offset; only the first six
    /// bytes of each are read.
    /// </summary>
    private const int WordTable = 0x240, MaxWords = 6;

    private const string Look = "A ten by ten grid fills the left; the question sits at the top right, the twenty letter tiles in four rows of five below it, and two boxes under them show a Down or Across clue.";

    /// <summary>
    /// Poll never returns, so the instance lives for the whole process as the owner of its panel
    /// entries.
    /// </summary>
    internal Crossword() => new Thread(Poll) { IsBackground = true, Name = "P5RAccess.Crossword" }.Start();

    private unsafe void Poll()
    {
        // Allocated once outside the loop so the stack does not grow with each pass.
        byte* snap = stackalloc byte[Read];
        // seenWork is the work address last spoken for, and 0 means none, so a new address brings
        // the introduction and a puzzle reload.
        nint seenWork = 0;
        string line = "", sig = "";
        Puzzle puzzle = null;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
            if (!Utils.GameHasFocus())
            {
                continue;
            }
            var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
            if (work == 0 || !Utils.TryReadRaw(work, snap, Read))
            {
                // When the task is gone or unreadable, everything resets so that its return is
                // treated as a new puzzle.
                if (sig.Length > 0) { MenuPanel.Clear(this); sig = ""; }
                seenWork = 0; line = "";
                puzzle = null;
                continue;
            }
            uint state = *(uint*)snap;
            if (state is not (StateGrid or StateTiles))
            {
                // Leaving the two cursor states clears only line, so coming back repeats the
                // current position but not the introduction.
                line = "";
                continue;
            }
            if (puzzle == null || work != seenWork)
            {
                // The puzzle number is the int at offset 56. A null result leaves puzzle null, so
                // loading is tried again on the next pass.
                puzzle = Load(work, *(int*)(snap + 56));
            }
            if (puzzle == null)
            {
                continue;
            }
            var grid = new Grid(snap);
            string now, speak, key;
            if (state == StateGrid)
            {
                int x = *(short*)(snap + 62), y = *(short*)(snap + 64);
                // The uint cast also rejects negative coordinates.
                if ((uint)x >= Side || (uint)y >= Side)
                {
                    continue;
                }
                // The tile on the square is part of the key, so placing or removing a letter
                // repeats the square.
                now = $"g{x},{y},{grid.TileAt(x, y)}";
                speak = SquareLine(grid, puzzle, x, y);
            }
            else
            {
                int col = *(short*)(snap + TileColumn), row = *(short*)(snap + TileRow);
                // Row 2, column 3 gives tile 2 * 5 + 3 = 13. The column is checked on its own
                // because column 6, row 0 would otherwise pass as tile 6.
                int t = row * TileColumns + col;
                string cur;
                if ((uint)col >= TileColumns || (uint)t >= TileCount || (cur = grid.Letter(t)) == null)
                {
                    continue;
                }
                now = $"t{t},{grid.Used(t)}";
                speak = $"{cur}{(grid.Used(t) ? ", used" : "")}, row {row + 1} column {col + 1}.";
                // An empty line or a grid key means the cursor has just come to the tiles.
                if (!line.StartsWith('t'))
                {
                    speak = "Pick a letter: " + speak;
                }
            }
            if ((key = grid.Signature()) != sig)
            {
                // The signature covers every square's tile and every used flag, so the panel
                // follows each move without being rebuilt on every pass.
                MenuPanel.Set(this, $"crossword:{work}", Rows(grid, puzzle));
                sig = key;
            }
            // Repeats are spoken only when the work area or the cursor key changes.
            if (work == seenWork && now == line)
            {
                continue;
            }
            if (work != seenWork)
            {
                speak = Looks.After($"Crossword. Question {puzzle.Number}: {puzzle.Question.Clue}. {puzzle.Length} letters " +
                            (puzzle.Question.Down ? "down." : "across.") + " " + speak,
                    "crossword", Look);
            }
            Speech.SayAsync(speak);
            seenWork = work;
            line = now;
            }
            #pragma warning disable CA1031 // Background loop: a bad read must not end the thread.
            catch (Exception ex)
            {
                Utils.LogError($"[Crossword] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
            #pragma warning restore CA1031
        }
    }

    /// <summary>The square the cursor is on: its letter, when it holds one, then each word through it with this square's place in that word, and the clue of the word the square belongs to. Reading from the cell rather than the run start keeps one line for either way.</summary>
    private static string SquareLine(Grid grid, Puzzle puzzle, int x, int y)
    {
        // A blank square reads "Blank"; a cell that is not part of the grid reads "No square."
        if (!grid.Square(x, y))
        {
            return "No square.";
        }
        var parts = new List<string> { grid.LetterAt(x, y) ?? "Blank" };
        foreach (bool down in new[] { false, true })
        {
            // A run of one square is not a word, so only runs of two or more are named.
            var (start, used) = grid.Run(x, y, down);
            if (used >= 2)
            {
                // An across run from x 2 to x 6 with the cursor at x 4 gives "3 of 5 across".
                parts.Add($"{(down ? y : x) - start + 1} of {used} {(down ? "down" : "across")}");
            }
        }
        string line = string.Join(", ", parts) + ".";
        int e = grid.ClueWord(x, y);
        // The uint cast makes a negative index, such as -1, fail the check, so the clue is simply
        // left out.
        if ((uint)e < (uint)puzzle.Words.Count)
        {
            line += $" {(puzzle.Words[e].Down ? "Down" : "Across")}: {puzzle.Words[e].Clue}.";
        }
        return line;
    }

    /// <summary>The panel rows: the question first, then each clue word with its letters, then the letters still left.</summary>
    private static List<PanelCursor.Row> Rows(Grid grid, Puzzle puzzle)
    {
        var rows = new List<PanelCursor.Row>();
        void row(string label, Word word)
        {
            // Letters follows the whole run through the word's start square, so the row lists
            // every square of the word.
            var letters = grid.Letters(word.X, word.Y, word.Down);
            rows.Add(new PanelCursor.Row($"{label}: {word.Clue}. {string.Join(" ", letters)}.",
                letters.Select((l, i) => $"{i + 1}, {l}").ToList()));
        }
        row($"Question {puzzle.Number}, {(puzzle.Question.Down ? "down" : "across")}", puzzle.Question);
        foreach (Word w in puzzle.Words)
        {
            row(w.Down ? "Down" : "Across", w);
        }
        // Unused tiles become "?" when their glyph is not a single letter, so the count of letters
        // left stays right.
        var left = Enumerable.Range(0, TileCount).Where(t => !grid.Used(t)).Select(t => grid.Letter(t) ?? "?").ToList();
        rows.Add(new PanelCursor.Row(left.Count == 0 ? "No letters left." : "Letters left: " + string.Join(", ", left) + ".", left));
        return rows;
    }

    private static unsafe Puzzle Load(nint work, int number)
    {
        // The uint cast rejects negative numbers too, so numbers 0 to 37 pass.
        if ((uint)number > MaxPuzzle)
        {
            return null;
        }
        nint dat = 0, bmd = 0;
        // Each pointer is eight bytes; a value below 0x10000 is rejected before anything is read
        // through it.
        if (!Utils.TryReadRaw(work + DatPointer, (byte*)&dat, 8) || dat < 0x10000 ||
            !Utils.TryReadRaw(work + BmdPointer, (byte*)&bmd, 8) || bmd < 0x10000)
        {
            return null;
        }
        ushort* hdr = stackalloc ushort[5];
        // The header holds five ushorts: the question's x and y, its direction flag, the word
        // count of at most six, and the answer length from 2 to 10.
        if (!Utils.TryReadRaw(dat, (byte*)hdr, 10) || hdr[0] >= Side || hdr[1] >= Side || hdr[2] > 1 || hdr[3] > MaxWords || hdr[4] is < 2 or > 10)
        {
            return null;
        }
        // Message 0 is the question and clue i is message 2 + i; a failed read drops the whole
        // puzzle.
        string question = MessagePanel.ReadMessageAt(bmd, 0);
        if (question == null)
        {
            return null;
        }
        var words = new List<Word>();
        ushort* w = stackalloc ushort[3];
        for (int i = 0; i < hdr[3]; i++)
        {
            // Any bad entry drops the whole puzzle, so Poll tries again on the next pass rather
            // than keep a partial list.
            if (!Utils.TryReadRaw(dat + WordTable + i * 24, (byte*)w, 6) || w[0] >= Side || w[1] >= Side || w[2] > 1)
            {
                return null;
            }
            string clue = MessagePanel.ReadMessageAt(bmd, 2 + i);
            if (clue == null)
            {
                return null;
            }
            words.Add(new Word(w[0], w[1], w[2] == 1, clue.Trim()));
        }
        // Number is one-based, so stored number 4 is spoken as question 5.
        return new Puzzle(number + 1, new Word(hdr[0], hdr[1], hdr[2] == 1, question.Trim()), hdr[4], words);
    }

    /// <summary>The squares and tiles as read from the puzzle's work area.</summary>
    private readonly unsafe struct Grid(byte* w)
    {
        /// <summary>
        /// Square (3,2) sits at 0x44 + (2 * 10 + 3) * 14 = 390 bytes into the snapshot.
        /// </summary>
        private byte* Cell(int x, int y) => w + Cells + (y * Side + x) * CellSize;

        internal bool Square(int x, int y) => (uint)x < Side && (uint)y < Side && Cell(x, y)[13] == 1;

        /// <summary>
        /// 255 marks a cell that is not a square; it is not below TileCount, so LetterAt turns it
        /// into null.
        /// </summary>
        internal int TileAt(int x, int y) => Square(x, y) ? Cell(x, y)[5] : 255;

        /// <summary>
        /// Has no bounds check of its own; SquareLine reaches it only after Square(x, y) is true.
        /// </summary>
        internal int ClueWord(int x, int y) => *(short*)(Cell(x, y) + 10);

        /// <summary>The letter on tile <paramref name="t"/>, read as a font glyph; only a single letter counts.</summary>
        internal string Letter(int t)
        {
            if ((uint)t >= TileCount)
            {
                return null;
            }
            ushort g = *(ushort*)(w + Tiles + t * 4 + 2);
            // Only high bytes of 128 or more are looked up as two-byte glyphs; any other value
            // gives the empty string and so null.
            string s = g >> 8 >= 128 ? GameText.Glyph((byte)(g >> 8), (byte)g) : "";
            return s.Length == 1 && char.IsLetter(s[0]) ? s : null;
        }

        internal string LetterAt(int x, int y)
        {
            int t = TileAt(x, y);
            return t < TileCount ? Letter(t) : null;
        }

        /// <summary>The one word through (x,y) in one direction: its first square and its length.</summary>
        internal (int Start, int Length) Run(int x, int y, bool down)
        {
            if (!Square(x, y))
            {
                return (0, 0);
            }
            // Walks back to the first square of the run, then counts forward. Square's bounds
            // check stops both walks at the edge of the grid.
            int dx = down ? 0 : 1, dy = down ? 1 : 0, x0 = x, y0 = y;
            while (Square(x0 - dx, y0 - dy))
            {
                x0 -= dx;
                y0 -= dy;
            }
            int start = down ? y0 : x0, count = 0;
            while (Square(x0, y0))
            {
                count++;
                x0 += dx;
                y0 += dy;
            }
            return (start, count);
        }

        /// <summary>The word through (x,y) as its letters in order, "blank" where a space has no letter yet.</summary>
        internal List<string> Letters(int x, int y, bool down)
        {
            var (start, count) = Run(x, y, down);
            var letters = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Each square's letter is read from the tile placed on it.
                letters.Add((down ? LetterAt(x, start + i) : LetterAt(start + i, y)) ?? "blank");
            }
            return letters;
        }

        /// <summary>The tile on every square and each tile's used flag, so the panel is rebuilt whenever the board changes.</summary>
        internal unsafe string Signature()
        {
            var sb = new StringBuilder(Side * Side + TileCount);
            for (int i = 0; i < Side * Side; i++)
            {
                // One character per cell, taken from the tile byte whether or not the cell is a
                // square.
                sb.Append((char)(w[Cells + i * CellSize + 5] + 1));
            }
            for (int t = 0; t < TileCount; t++)
            {
                sb.Append(Used(t) ? '1' : '0');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A tile counts as used only when its first ushort is exactly 1.
        /// </summary>
        internal bool Used(int t) => *(ushort*)(w + Tiles + t * 4) == 1;
    }

    /// <summary>A clue and where its answer starts.</summary>
    private sealed record Word(int X, int Y, bool Down, string Clue);

    /// <summary>
    /// Number is one-based, Length comes from the header, and the order of Words matches the clue
    /// word index stored in the cells.
    /// </summary>
    private sealed record Puzzle(int Number, Word Question, int Length, List<Word> Words);
}
