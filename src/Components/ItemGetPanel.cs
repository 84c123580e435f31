/*
 * Speaks what the field pickup panel granted. A thread polls every 40 ms for the pickup task and
 * copies 88 bytes of its work area. While the state is shown, it reads up to four 8-byte entries
 * from offset 48. Each entry's kind word selects how it is named: item with amount, yen, or
 * Persona. Entries of unnamed kinds are logged and left out, and the names are joined into one
 * "Got" line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// What a finished item get said, as it says it on screen ("Got X and Y"). An entry of a kind not named here
/// is logged and skipped rather than guessed.
/// </summary>
internal class ItemGetPanel
{
    private const string TaskName = "got search object(FLD)";
    private const int PanelFunction = 0x12BB5F0;
    private const int StateShown = 3;
    /// <summary>
    /// The entry count at offset 80 must be between 1 and this value.
    /// </summary>
    private const int MaxEntries = 4;
    private const int KindItem = 1;
    private const int KindMoney = 2;
    private const int KindPersona = 4;
    private const int PersonaTable = 4;
    private readonly Thread _thread;

    internal ItemGetPanel()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ItemGetPanel" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        var body = stackalloc byte[88];
        nint last = 0;
        string lastGrant = "";
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var task = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, PanelFunction));
                if (task == 0 || !Utils.TryReadRaw(task, body, 88)) { last = 0; continue; }
                // Leaving the shown state does not reset last, so the same grant shown again stays
                // silent.
                if (*(int*)body != StateShown) continue;

                int count = *(int*)(body + 80);
                if (count <= 0 || count > MaxEntries) continue;
                // The raw entry bytes serve as a fingerprint of the grant; two entries give 16
                // bytes, or 32 hex characters.
                var grant = Convert.ToHexString(new ReadOnlySpan<byte>(body + 48, count * 8));
                // The same task showing a different grant is spoken again.
                if (task == last && grant == lastGrant) continue;
                last = task; lastGrant = grant;

                var lines = new List<string>();
                for (int i = 0; i < count; i++)
                {
                    // Each slot holds the kind in bytes 0 to 3, an id or amount from byte 4, and,
                    // for items, a count in byte 6.
                    byte* slot = body + 48 + i * 8;
                    int kind = *(int*)slot;
                    string? line = kind switch
                    {
                        KindItem => Item(*(ushort*)(slot + 4), slot[6]),
                        KindMoney => $"{*(uint*)(slot + 4):N0} yen",
                        KindPersona => ItemText.Name(PersonaTable, *(ushort*)(slot + 4)) is { } p ? "Persona " + p : null,
                        _ => null,
                    };
                    if (line == null) Utils.Log($"[ItemGet] entry {i}: kind {kind}, raw {Convert.ToHexString(new ReadOnlySpan<byte>(slot, 8))}");
                    else lines.Add(line);
                }
                // If no entry could be named, this falls back to "Got!".
                Speech.SayAsync(lines.Count > 0 ? "Got " + string.Join(", ", lines) + "." : "Got!");
            }
            catch (Exception ex)
            {
                Utils.LogError($"[ItemGet] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    private static string Item(int id, int amount)
    {
        var name = ItemText.ItemName(id) ?? $"item {id:X4}";
        // An amount above 1 reads, for example, "X times 3"; an unknown id reads as four hex
        // digits.
        return amount > 1 ? $"{name} times {amount}" : name;
    }
}
