/*
 * Polls the after-battle full-stock list on a background thread every 40 ms and speaks either the
 * row under the cursor or the status page opened from it. The state short at work +2 picks the
 * reader: 10 reads a row and 13 reads the page through PersonaStatusPage, while any other state
 * clears the last key. Each reader returns a key and a text, and speech happens only when the key
 * changes, so a resting cursor is not repeated. The first list read after the scene opens gets an
 * introduction, and both the key and that flag reset when the task's work disappears.
 */
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The list shown when the Persona stock is full after a battle
/// (BTL_PERSONA_STOCK_FULL): announces the row under the cursor and the
/// status page opened from it.
/// </summary>
internal class PersonaStockFull
{
    private const short ListState = 10;
    private const short PageState = 13;

    // Offset of the new Persona's record in the scene's work.
    private const int NewRecord = 972;

    private const string Look =
        "GET!! The new Persona's name tops a list of your stock, the one in use in blue.";

    /// <summary>
    /// Started in the constructor as a background thread, so the endless poll loop does not keep
    /// the process alive.
    /// </summary>
    private readonly Thread _thread;

    internal PersonaStockFull()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.PersonaStockFull" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // The key last spoken; an empty key lets the next read speak whatever it finds.
        var last = "";
        var introduced = false;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var node = TaskRegistry.FindNode("BTL_PERSONA_STOCK_FULL");
                var work = TaskRegistry.WorkOf(node);
                if (work == 0)
                {
                    // Resetting here means the next time the scene opens, it is introduced again
                    // and its first row is spoken.
                    last = "";
                    introduced = false;
                    continue;
                }

                short state = 0;
                if (!Utils.TryReadRaw(work + 2, &state, 2)) continue;
                (string Key, string Text)? say = state switch
                {
                    ListState => Row(node, work),
                    PageState => Page(),
                    _ => null
                };
                // Clearing the key on a null read means the same row or page is spoken again once
                // it reads back.
                if (say is not { } spoken) { last = ""; continue; }
                if (spoken.Key == last) continue;
                last = spoken.Key;
                var text = spoken.Text;
                // The first list after the scene opens also says what it is.
                if (!introduced && state == ListState)
                {
                    introduced = true;
                    text = Looks.After("Persona stock is full. " + text, "persona.stock.full", Look);
                }

                Speech.SayAsync(text, true);
            }
            catch (Exception exception)
            {
                Utils.LogError($"[StockFull] poll failed: {exception.GetType().Name}: "
                               + exception.Message);
                // The extra second of sleep stops a read that keeps throwing from logging every 40
                // ms.
                Thread.Sleep(1000);
            }
        }
    }

    // The list length comes from the scene's mouse list at +32.
    private static unsafe (string Key, string Text)? Row(IntPtr node, IntPtr work)
    {
        if (VelvetData.MouseList(node, 32) is not { Item1: var size }) return null;
        ushort cursor = 0, sourceLine = 0;
        // The cursor must be below the list size, because it indexes a table of ushort source
        // lines starting at work +12.
        if (!Utils.TryReadRaw(work + 8, &cursor, 2) || cursor >= size) return null;
        if (!Utils.TryReadRaw(work + 12 + cursor * 2, &sourceLine, 2)) return null;
        // A source line of ushort.MaxValue marks the newly got Persona, which is read from the
        // record at NewRecord instead of from a stock slot.
        var fusion = sourceLine == ushort.MaxValue;
        var entry = fusion ? PersonaData.At(work + NewRecord) : PersonaData.Get(sourceLine);
        if (entry is not { } persona) return null;
        var text = VelvetData.Persona(persona);
        text += fusion ? ", new" : sourceLine == PersonaData.SlotInUse() ? ", equipped" : "";
        // The position is one-based, so cursor 2 in a list of 5 ends with "3 of 5".
        return ($"row|{cursor}|{persona.Id}", $"{text}, {cursor + 1} of {size}.");
    }

    private static (string Key, string Text)? Page()
    {
        var work = PersonaStatusPage.Work;
        if (PersonaStatusPage.ShownFlags(work) is not { } flags) return null;
        if (PersonaStatusPage.Read(work, flags, accessory: true) is not { } page) return null;
        // A background-layout page is spoken as read; any other page gets the Persona description
        // added after it.
        var background = page.Label.StartsWith("background|");
        return ("page|" + page.Label,
            background
                ? page.Text
                : PersonaLooks.After(page.Text,
                    PersonaDescriptions.OnPage(work, flags)));
    }
}
