using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The anchored texts of the running scene, handed out as the scene's lines
/// are read. Texts are resolved against game flags and the player's name
/// before they are returned.
/// </summary>
internal static class SceneCues
{
    private static readonly object Lock = new();

    /// <summary>
    /// Null means no scene is running. Start never stores an empty list.
    /// </summary>
    private static System.Collections.Generic.List<SceneScript.Anchor>? _anchors;
    private static int _next;
    private static string? _after;
    /// <summary>
    /// The serial keeps rising across scenes, so a serial read for an earlier held text never
    /// matches a later one.
    /// </summary>
    private static int _afterSerial;
    private static bool _paused;

    /// <summary>
    /// Starts a scene's anchors; null or an empty list clears them.
    /// </summary>
    internal static void Start(System.Collections.Generic.List<SceneScript.Anchor>? anchors)
    {
        lock (Lock)
        {
            _anchors = anchors is { Count: > 0 } ? anchors : null;
            _next = 0;
            _after = null;
            _paused = false;
        }
    }

    internal static void Clear() => Start(null);

    /// <summary>
    /// While paused, lines hand out nothing.
    /// </summary>
    internal static void Pause(bool paused)
    {
        lock (Lock)
        {
            _paused = paused;
        }
    }

    /// <summary>
    /// The texts to voice with this line, in order. A text anchored after the
    /// line is held for the next line or for TakeAfter.
    /// </summary>
    internal static System.Collections.Generic.List<string> OnLine(string line)
    {
        lock (Lock)
        {
            // While paused, lines leave the anchor position and any held text untouched.
            if (_anchors is null || _paused)
            {
                return new System.Collections.Generic.List<string>();
            }
            // A text held from the previous line comes back first in due, so it is voiced before
            // this line's own texts.
            var (due, after, next) = SceneScript.OnLine(_anchors, _next, line, _after);
            _next = next;
            _after = after;
            if (after is not null)
            {
                _afterSerial++;
            }

            // Texts whose condition fails are dropped.
            var output = new System.Collections.Generic.List<string>(due.Count);
            foreach (var text in due)
            {
                if (Render(text) is { } rendered)
                {
                    output.Add(rendered);
                }
            }

            return output;
        }
    }

    /// <summary>
    /// The serial of the held text, or zero when none is held.
    /// </summary>
    internal static int AfterSerial
    {
        get
        {
            lock (Lock)
            {
                // Zero can stand for none because the serial is incremented before any text is
                // first held.
                return _after is null ? 0 : _afterSerial;
            }
        }
    }

    /// <summary>
    /// Takes the held text if it is still the one issued under that serial.
    /// </summary>
    internal static string? TakeAfter(int serial)
    {
        lock (Lock)
        {
            if (_after is null || serial != _afterSerial)
            {
                return null;
            }

            string taken = _after;
            _after = null;
            // The held text is consumed even when its condition now fails. Conditions are read
            // when it is taken, not when it was held.
            return Render(taken);
        }
    }

    /// <summary>
    /// Resolves a text's conditions and the player's name.
    /// A text that fails its condition comes back null.
    /// </summary>
    internal static string? Render(string text) => SceneScript.Conditioned(text, Flag)
        is { } passed
            ? SceneScript.Render(
                passed,
                PlayerName.Given is "" or "Protagonist" ? null : PlayerName.Given,
                passed.Contains(SceneScript.KasumiToken, System.StringComparison.Ordinal) &&
                    GameFlags.IsSet(2121u) == true)
            : null;

    /// <summary>
    /// A script flag with no full id comes back null, which makes Conditioned drop the line.
    /// </summary>
    private static bool? Flag(int script)
    {
        uint id = Navigation.MementosGates.FullId(script);
        return id == uint.MaxValue ? null : GameFlags.IsSet(id);
    }
}
