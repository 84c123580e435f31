/*
 * Speaks the battle controls, built from the current key bindings. The constructor registers F2 to
 * speak them on demand and starts a background thread that waits for the first turn announcement
 * heard in battle. That thread speaks the list once, with a hint on repeating it, stores the flag
 * in settings, and then its loop ends. Line falls back to each action's name when KeyBindings.Keys
 * returns null.
 */
using System.Threading;
using Reloaded.Mod.Interfaces;
using IReloadedHooks = Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Battle;

// The keys to see where you stand. They are said once, at the first battle
// heard, and kept as heard in the settings; after that F2 says them again.
internal sealed class BattleKeys
{
    /// <summary>
    /// Once this flag reads true, Run's loop stops.
    /// </summary>
    internal const string HeardKey = "battle_keys_heard"; // ModSettings

    /// <summary>
    /// Action ids handed to KeyBindings.Keys, just as Line passes 0 and 1 for confirm and cancel.
    /// </summary>
    private const int Attack = 66;
    private const int Persona = 68;
    private const int Gun = 61;
    private const int Item = 69;
    private const int Guard = 67;
    private const int Rush = 74;
    private const int TargetLeft = 63;
    private const int TargetRight = 64;

    internal BattleKeys()
    {
        // On demand the repeat hint is left out (again: false).
        Hotkeys.Register(
            "battle keys",
            0x71, // F2
            () => Speech.SayAsync(Line(again: false)),
            overlay: true
        );
        new Thread(Run)
        {
            IsBackground = true,
            Name = "P5RAccess.BattleKeys",
        }.Start();
    }

    private void Run()
    {
        // Taken before the loop, so an announcement made before this thread starts never counts.
        long last = Volatile.Read(ref BattleText.TurnSaidAt);
        while (!ModSettings.GetBool(HeardKey))
        {
            Thread.Sleep(200);
            try
            {
                long now = Volatile.Read(ref BattleText.TurnSaidAt);
                // Outside battle the baseline keeps up, so a change seen there is absorbed, not
                // spoken later.
                if (now == last || !BattleState.InBattle)
                {
                    last = now;
                    continue;
                }
                // Set before speaking, so the loop exits even if speech throws.
                ModSettings.SetBool(HeardKey, true);
                Speech.SayEventAsync(Line(again: true));
                Utils.Log("[BattleKeys] the first battle's keys said");
            }
            catch (System.Exception exception)
            {
                Utils.LogError($"[BattleKeys] {exception.GetType().Name}: {exception.Message}");
                Thread.Sleep(5000);
            }
        }
    }

    internal static string Line(bool again)
    {
        string Key(int action, string fallback) => KeyBindings.Keys(action) ?? fallback;
        string text =
            $"Battle keys. "
            + $"Attack, {Key(Attack, "Melee Attack")}. "
            + $"Persona, {Key(Persona, "Skill")}. "
            + $"Gun, {Key(Gun, "Aim Gun")}. "
            + $"Item, {Key(Item, "Items")}. "
            + $"Guard, {Key(Guard, "Guard")}. "
            + $"Rush, {Key(Rush, "Rush")}. "
            + $"Choose a target with {Key(TargetLeft, "Select Target Left")} "
            + $"and {Key(TargetRight, "Select Target Right")}; "
            + $"{Key(0, "Confirm")} confirms, "
            + $"{Key(1, "Cancel")} goes back.";
        return again
            ? text
                + (
                    KeyBindings.PadInUse
                        ? " Both stick clicks say this again in battle."
                        : " F2 says this again in battle."
                )
            : text;
    }
}
