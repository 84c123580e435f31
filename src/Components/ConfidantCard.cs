/*
 * Polls game memory every 40 milliseconds on a background thread for two tasks, looked up by name
 * and function in TaskRegistry, and turns what it reads into speech. For the poem task it reads a
 * small block and speaks each new poem line from built-in text chosen by kind, id and line. For
 * the card task it reads 200 bytes, waits until the card is running at the step its kind expects,
 * and speaks a header plus the ability being learned. It also fills MenuPanel with the same facts
 * as rows. Both steps share the loop's last-seen values, so each line is spoken once.
 */
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// Watches the confidant card (task "cmmEvent"). While it is waiting, its kind, confidant, arcana
// and rank are spoken, followed by the newly learned ability and its description. The same lines
// are offered as a browsable panel. The poem lines of task "cmmEventPoem" are spoken as they come.
internal unsafe class ConfidantCard
{
    private const string CardTask = "cmmEvent";
    private const string PoemTask = "cmmEventPoem";
    private const int CardFunction = 0x00D28AB0;
    private const int PoemFunction = 0x00D26490;

    // The step at which each card kind is read.
    private static readonly int[] InputStep = [11, 10, 13, -1, -1, -1, 16, 13];
    /// <summary>
    /// The running state, checked both in the poem block's dialog field and in the card's dialog
    /// state at 0xbc; poem lines are also accepted in state 6.
    /// </summary>
    private const int KindRunning = 5;

    /// <summary>
    /// Indexed by the card's kind at offset 0x0c; an empty entry adds no header words and no panel
    /// row.
    /// </summary>
    private static readonly string[] KindName = [ "", "Rank up. ", "Max rank. ", "", "", "", "", "Max rank. " ];
    private static readonly nint AbilityNames = unchecked((nint)0x1428C4468L);
    private static readonly NamedMessages AbilityHelp =
        new(0x1428C4408L);
    private static readonly Dictionary<int, string> PoemArcana = new()
    {
        [1] = "Fool", [2] = "Magician", [3] = "Priestess", [4] = "Empress", [5] = "Emperor",
        [6] = "Hierophant", [7] = "Lovers", [8] = "Chariot", [9] = "Justice", [10] = "Hermit",
        [11] = "Fortune", [12] = "Strength", [13] = "Hanged Man", [14] = "Death", [15] = "Temperance",
        [16] = "Devil", [17] = "Tower", [18] = "Star", [19] = "Moon", [20] = "Sun",
        [21] = "Judgement", [33] = "Faith", [35] = "Councillor",
    };
    /// <summary>
    /// Ids whose arcana name takes no "the" in the blood oath's third line, so id 9 gives "secret
    /// of Justice" while id 10 gives "secret of the Hermit".
    /// </summary>
    private static readonly HashSet<int> NoArticle = [9, 11, 12, 14, 15, 21];

    private static readonly string[][] GameOver =
    [
        [
            "Thou hast fallen and lost thy life, unbeknownst to thee the name of the thief.",
            "Thou hast lost thy wager and becomest but a cog of the strong.",
            "So thy rehabilitation endeth incomplete, and thy baseless indignity shall becometh reality...",
        ],
        [
            "Thou hast fallen and lost thy life. The path to rehabilitation stayeth incomplete.",
            "Thy baseless dishonor shall becometh reality, and thy soul of justice shall be known as the madness of a sinner.",
            "The hero raiseth not a cry of victory, but disappeareth as a cog of the strong...",
        ],
        [
            "Thou hast fallen and lost thy noble life.",
            "The hero hath crumbled over the weight of his own justice. His story of revolution reacheth not the ears of the people.",
            "The torch of courage that hath begun to kindle hath now been extinguished by tainted winds...",
        ],
        [
            "Thou hast fallen, thy soul reduced to ashes.",
            "The blazing defiance that once guided thee hath been quenched by a mirage's maelstrom.",
            "And thus, the hero meeteth his end, his passing marked by a dying flame's vigil...",
        ],
        [
            "Thou hast fallen, thy will scattered to the winds.",
            "Distortion hath grounded thy cause's noble banner, thy conviction vanished like an awoken dream.",
            "And thus, the hero meeteth his end; his rebellion quelled, his call to arms silenced...",
        ],
    ];

    // Poem lines by kind: 0 is a new vow, 1 a blood oath, 2 the game-over lines.
    private static string? PoemLine(int kind, int id, int line)
      => kind == 2
        ? (id is >= 1 and <= 5 && line is >= 0 and <= 2 ? GameOver[id - 1][line] : null)
        : kind == 0
        ? (line switch
        {
            0 => id == 0x24
                ? "I am thou, thou art I... My vow stands renewed in pursuit of the truth."
                : "I am thou, thou art I... Thou hast acquired a new vow.",
            1 => id == 0x24
                ? "In breaking free of doubt, the chain that impedes thee, is thy strength of heart made manifest."
                : "It shall become the wings of rebellion that breaketh thy chains of captivity.",
            2 => id == 0x24
                ? "With the rebirth of the Faith Persona, thou hast obtained the winds of blessing that shall guide thee to the furthest depths..."
                : PoemArcana.TryGetValue(id, out var a)
                    ? $"With the birth of the {a} Persona, I have obtained the winds of blessing that shall lead to freedom and new power..."
                    : null,
            _ => null,
        })
      : kind == 1
        ? (line switch
        {
            0 => id == 0x21
                ? "I am thou, thou art I... Thou hast birthed a bond clad in the heart's strength."
                : "I am thou, thou art I... Thou hast turned a vow into a blood oath.",
            1 => id == 0x21
                ? "This union, born and embraced by will unyielding, shall become the balefire that lights thy path."
                : "Thy bond shall become the wings of rebellion and break the yoke of thy heart.",
            2 => id switch
            {
                0x24 => "Thou hast awakened to the ultimate secret of the Faith, granting thee infinite power...",
                0x21 => "Thou hast gained a glimpse of the Faith's truth, granting thee further power to tread the abyss...",
                _ when PoemArcana.TryGetValue(id, out var a) =>
                    $"Thou hast awakened to the ultimate secret of {(NoArticle.Contains(id) ? "" : "the ")}{a}, granting thee infinite power...",
                _ => null,
            },
            _ => null,
        })
        : null;

    /// <summary>
    /// Background thread that runs Poll for the life of the process, since Poll never returns.
    /// </summary>
    private readonly Thread _thread;

    internal ConfidantCard()
    {
        // MenuPanel is set up before the thread starts, because Poll may call Set or Clear on its
        // first pass.
        MenuPanel.Init();
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ConfidantCard" };
        _thread.Start();
    }

    private void Poll()
    {
        // Both buffers are allocated once, outside the loop, so the stack does not grow on each
        // pass.
        var poem = stackalloc byte[32];
        var card = stackalloc byte[200];
        int poemPrev = -1;
        // Signature of the last announced card, or -1 when no card is being tracked.
        long
          cardPrev = -1;
        while(true) {
            Thread.Sleep(40);
            try
            {
                if(!Utils.GameHasFocus())continue;
                var poemNode = TaskRegistry.FindNode(PoemTask, PoemFunction);
                var poemWork = TaskRegistry.WorkOf(poemNode);
                // Reads 20 bytes at offset 776 of the poem task's work area: kind at 0, id at 4,
                // dialog state at 12, line index at 16.
                if(poemWork != 0 && Utils.TryReadRaw(poemWork + 776, poem, 20)) {
                    var kind = *(int*)poem;
                    var id = *(int*)(poem + 4);
                    var dialog = *(int*)(poem + 12);
                    var line = *(int*)(poem + 16);
                    // A line is spoken only when it differs from the last one, so a line held on
                    // screen across polls is said once.
                    if(dialog is KindRunning or 6 && line is >= 0 and <= 2 && line != poemPrev) {
                        poemPrev = line;
                        if(PoemLine(kind, id, line) is { } poemSaid)Speech.SayAsync(poemSaid, push: true);
                        else Utils.LogDebug($"[Coop] poem kind {kind} id {id} line {line}: no text");
                    }
                }
                else poemPrev = -1;
                var node = TaskRegistry.FindNode(CardTask, CardFunction);
                var work = TaskRegistry.WorkOf(node);
                if(work == 0 || !Utils.TryReadRaw(work, card, 200)) {
                    // With no card, the signature is reset so the next card announces its header
                    // again.
                    cardPrev = -1;
                    MenuPanel.Clear(this);
                    continue;
                }
                var confidant = *(int*)(card + 12);
                var step = *(int*)(card + 0xc0);
                var learned = *(int*)(card + 0xa8);
                var dialogState = *(int*)(card + 0xbc);
                // Only while the card is running.
                if(dialogState != KindRunning) {
                    MenuPanel.Clear(this);
                    continue;
                }
                // The value at 0x0c must be below 8, which also keeps KindName in range in
                // CardLine and CardRows; kinds whose step is -1 are read only if the step field
                // holds -1.
                if((uint)confidant >= (uint)InputStep.Length || step != InputStep[confidant])continue;
                // Packs 0x0c, offset 0, offset 20 and the low byte of the learned index. For
                // values 1, 3, 5 and learned 0 this gives 0x10003000500; learning the next ability
                // makes it 0x10003000501.
                var sig = (long)confidant << 40 | (long)*(int*)card << 24 | (long)*(int*)(card + 20) << 8
                          | (uint)(learned & 0xff);
                if(sig == cardPrev)continue;
                // A change above the low byte means a different card, so the header is spoken; a
                // change only in the learned index repeats just the ability. In the example above,
                // 0x100030005 stays the same.
                var first = cardPrev >> 8 != sig >> 8;
                cardPrev = sig;
                if(CardLine(card, first) is { } said)Speech.SayAsync(said, push: true);
                if(CardRows(card) is { Count: > 0 } rows)
                    MenuPanel.Set(this, $"confidant.card.{sig >> 8:X}", rows, row: null);
            }
            catch(Exception e)
            {
                Utils.LogError("[Coop] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    private unsafe string? CardLine(byte* c, bool first)
    {
        var confidant = *(int*)c;
        var kind = *(int*)(c + 0x0c);
        var arcana = *(int*)(c + 0x10);
        var rank = *(int*)(c + 0x14);
        var abilities = *(int*)(c + 0xa4);
        var learned = *(int*)(c + 0xa8);
        var say = "";
        // The header is read only the first time the card is seen.
        if(first)
        {
            // KindName ends each entry with a space, so the parts join as separate sentences.
            say += KindName[kind];
            if(CampConfidant.Name(confidant) is { } who)say += "Confidant: " + who + ". ";
            if(ArcanaOf(confidant, arcana) is { } card)say += "Arcana: " + card + ". ";
            if(rank is >= 1 and <= 10)say += $"Rank {rank}. ";
        }
        // Up to ten ability slots follow each other: ids from 0x54 and help indexes from 0x7c, 40
        // bytes apart, with the count at 0xa4. A learned index outside the count adds nothing.
        if(abilities is > 0 and <= 10 && (uint)learned < abilities)
        {
            var ability = *(int*)(c + 0x54 + learned * 4);
            var help = *(int*)(c + 0x7c + learned * 4);
            if(FtdTable.Text(AbilityNames, (uint)ability, 64) is { } text)
            {
                // With 2 abilities and learned 1 this reads "New ability, 2 of 2: name."; with a
                // single ability the count is left out.
                say += abilities > 1 ? $"New ability, {learned + 1} of {abilities}: {text}." : $"New ability: {text}.";
                if(help >= 0 && AbilityHelp.Read(help) is { } description)say += " " + description.Trim();
            }
        }
        say = say.Trim();
        // The Look text is passed to Looks.After only with the header, not for later abilities on
        // the same card.
        if(first && say.Length > 0)say = Looks.After(say, "confidant.card", Look);
        return say.Length == 0 ? null : say;
    }

    private static unsafe List<Battle.PanelCursor.Row> CardRows(byte* c)
    {
        int confidant = *(int*)c, kind = *(int*)(c + 0x0c), arcana = *(int*)(c + 0x10), rank = *(int*)(c + 0x14);
        int abilities = *(int*)(c + 0xa4), learned = *(int*)(c + 0xa8);
        var rows = new List<Battle.PanelCursor.Row>();
        // A kind whose name is empty gives no row; "Rank up. " becomes the row "Rank up." with the
        // speech part "Rank up".
        if(KindName[kind].Trim().TrimEnd('.') is { Length: > 0 } head)rows.Add(new Battle.PanelCursor.Row(head + ".", new[] { head }));
        if(CampConfidant.Name(confidant) is { } who)rows.Add(new Battle.PanelCursor.Row($"Confidant: {who}.", new[] { $"Confidant: {who}" }));
        if(ArcanaOf(confidant, arcana) is { } card)rows.Add(new Battle.PanelCursor.Row($"Arcana: {card}.", new[] { $"Arcana: {card}" }));
        if(rank is >= 1 and <= 10)rows.Add(new Battle.PanelCursor.Row($"Rank {rank}.", new[] { $"Rank {rank}" }));
        if(abilities is > 0 and <= 10)
        {
            // Every ability learned on this card so far.
            for(var k = 0; k <= learned && k < abilities; k++)
            {
                var ability = *(int*)(c + 0x54 + k * 4);
                var help = *(int*)(c + 0x7c + k * 4);
                if(FtdTable.Text(AbilityNames, (uint)ability, 64) is not { } text)continue;
                var label = abilities > 1 ? $"New ability, {k + 1} of {abilities}: {text}" : $"New ability: {text}";
                var parts = new List<string> { label };
                if(help >= 0 && AbilityHelp.Read(help) is { } d && d.Trim() is { Length: > 0 } more)parts.Add(more);
                // The label and description are joined with ". ", and any trailing period is
                // trimmed so the row text ends in exactly one.
                rows.Add(new Battle.PanelCursor.Row(string.Join(". ", parts).TrimEnd('.') + ".", parts));
            }
        }
        return rows;
    }

    // The card's arcana name, falling back to the confidant's own arcana when the item table has none.
    private static string? ArcanaOf(int confidant, int arcana)
    {
        // The table is looked up with arcana + 1, and the placeholder names "???" and "00" count
        // as missing. The fallback uses the value at offset 0, not the arcana field.
        if(ItemText.Name(0, arcana + 1) is { } card && card is not "???" and not "00")return card;
        return PoemArcana.TryGetValue(confidant, out var name) ? name : null;
    }

    /// <summary>
    /// Visual description of the card, supplied with the first announcement of each card.
    /// </summary>
    private const string Look =
        "Confidant card. The arcana's tarot card swings in over a burst of red and black chains; "
        + "beside it the Confidant's title, the arcana, and the rank in big yellow numbers over a "
        + "row of ten stars.";
}
