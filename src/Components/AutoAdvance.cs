/*
 * Runs a background thread that every 50 ms reads a game byte and tests AutoBit to follow whether
 * dialogue auto-advance is on. When the bit changes, it speaks "Auto on." or "Auto off." only if
 * dialogue is on screen and a key or pad input came within PressedMs. It logs the change either
 * way. Because last starts at -1 and goes back to -1 whenever the read fails, the first good read
 * after that is stored without being announced.
 */
using Reloaded.Hooks.Definitions.X64;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Talk advance: announces when automatic advance of the dialogue window is switched on or off.
/// </summary>
internal sealed class AutoAdvance
{
    private static readonly nint Flags = (nint)0x142855212L;
    private const byte AutoBit = 0x40;

    private const long PressedMs = 1000;

    internal AutoAdvance() => new System.Threading.Thread(Run) { IsBackground = true, Name = "P5RAccess.AutoAdvance" }.Start();

    private static unsafe void Run()
    {
        var last = -1;
        while (true)
        {
            System.Threading.Thread.Sleep(50);
            try
            {
                var flags = (byte)0;
                if (!Utils.TryReadRaw(Flags, &flags, 1)) { last = -1; continue; }
                var now = (flags & AutoBit) != 0 ? 1 : 0;
                if (last >= 0 && now != last)
                {
                    // Time since the newer of the last key and pad input; e.g. inputs at 5000 and
                    // 5400 with the clock at 5900 give 500 ms, which is within PressedMs.
                    var since = Environment.TickCount64 - Math.Max(InputBlock.KeysUsedAt, InputBlock.PadUsedAt);
                    var said = DialogueReader.DialogueOnScreen && since < PressedMs;
                    if (said) Speech.SayEventAsync(now == 1 ? "Auto on." : "Auto off.");
                    Utils.Log($"[Auto] {(now == 1 ? "on" : "off")} (flags {flags:X2}, last press {since} ms ago){(said ? "" : ": not said")}");
                }
                last = now;
            }
            catch (Exception ex)
            {
                Utils.LogError("[Auto] " + ex.GetType().Name + ": " + ex.Message);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
