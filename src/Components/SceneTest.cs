using System.IO;
using System.Linq;

namespace p5r.accessibility.Components;

/// <summary>
/// event_test.txt in the mod's folder names a scene ("115 70");
/// a hotkey plays it through CallEvent. The file is read at each press.
/// </summary>
/// <remarks>
/// Off by default (ModSettings key). A press while a scene is running says
/// "Busy." instead.
/// </remarks>
internal sealed class SceneTest
{
    internal const string SettingKey = "event_test";

    // One scene at a time; cleared when its post has run.
    private static volatile bool _playing;
    /// <summary>
    /// Set by Play on the flow thread. It tells a queued post that never ran apart from one that is
    /// running.
    /// </summary>
    private static volatile bool _started;

    /// <remarks>
    /// F8, in field mode.
    /// </remarks>
    internal SceneTest()
    {
        const string description = "play test scene";
        // 0x77 is the Windows virtual-key code for F8.
        const int keyCode = 0x77;
        System.Action action = () =>
        {
            if (!ModSettings.GetBool(SettingKey))
            {
                return;
            }

            // Idle flow with Play never started means the post was dropped. A scene that did start
            // keeps answering "Busy."
            if (_playing && !_started && Native.Flow.IsIdle)
            {
                // The post never ran; the flag is stale.
                _playing = false;
            }

            if (_playing)
            {
                Speech.SayAsync("Busy.", interrupt: true);
                return;
            }
            // Claimed before posting so a second press while the post is queued is refused.
            _playing = true;
            _started = false;
            if (!Native.Flow.TryPost(Play))
            {
                _playing = false;
                Speech.SayAsync("Busy.", interrupt: true);
            }
        };
        Input.Hotkeys.Register(
            description,
            keyCode,
            action,
            mode: Input.Hotkeys.KeyMode.Field);
    }

    private static void Play(p5rpc.lib.interfaces.IFlowCaller f)
    {
        _started = true;
        try
        {
            PlayFile(f);
        }
        finally
        {
            // Cleared even when the scene call throws, so the hotkey is not stuck on "Busy."
            _playing = false;
        }
    }

    private static void PlayFile(p5rpc.lib.interfaces.IFlowCaller f)
    {
        string path = System.IO.Path.Combine(Utils.ModDir, "event_test.txt");
        // Only the first non-blank line is used. Words are split on single spaces, so a double
        // space yields an empty second word and no scene.
        var words = (File.Exists(path)
                ? File.ReadAllLines(path).FirstOrDefault(l => l.Trim().Length > 0)
                : null)
            ?.Split(' ') ?? [];
        if (words.Length < 2 || !int.TryParse(words[0], out int major) ||
            !int.TryParse(words[1], out int minor))
        {
            Speech.SayAsync("No test scene.", interrupt: true);
            return;
        }

        Speech.SayAsync($"Scene {major} {minor}.", interrupt: true);
        Utils.Log($"[SceneTest] CALL_EVENT({major}, {minor})");
        f.CALL_EVENT(major, minor);
        Native.Flow.Settle();
        Utils.Log($"[SceneTest] E{major:D3}_{minor:D3} ended");
    }
}
