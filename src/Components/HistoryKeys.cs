using p5r.accessibility.Input;

namespace p5r.accessibility.Components;

/// <summary>
/// Registers the keys for replaying speech: P repeats the last line, and [ and ] step to older and
/// newer lines.
/// </summary>
internal sealed class HistoryKeys
{
    private const int VK_P = 0x50;
    private const int VK_OEM_4 = 0xDB;
    private const int VK_OEM_6 = 0xDD;

    internal HistoryKeys()
    {
        // Each key is registered twice, with Ctrl and then with no modifier at all. The plain keys
        // are overlays, so they yield wherever the same key has its own binding.
        foreach (var chordless in new[] { false, true })
        {
            Hotkeys.Register("repeat last line", VK_P, Speech.RepeatLast, shift: false, ctrl: !chordless, overlay: true);
            Hotkeys.Register("older line", VK_OEM_4, () => Speech.Step(-1), shift: false, ctrl: !chordless, overlay: true);
            Hotkeys.Register("newer line", VK_OEM_6, () => Speech.Step(1), shift: false, ctrl: !chordless, overlay: true);
        }
    }
}
