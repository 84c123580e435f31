namespace p5r.accessibility.Components.Navigation;

using p5r.accessibility.Audio;
using p5r.accessibility.Native;

/// <summary>
/// Announces the grappling hook's anchor. When the game shows the grapple prompt
/// (FLD_PANEL_WIRE_TARGET, a shown flag at work+0x20 and the anchor's three floats at work+0x30),
/// the key, the direction, the distance and the height are spoken once per anchor. Before that,
/// standing still inside a hook zone announces the anchor too.
/// </summary>
internal sealed class GrappleGuide
{
    /// <summary>
    /// Loaded once for the class and played on each prompt announcement; 0.5f is its volume
    /// argument.
    /// </summary>
    internal static readonly OneShot PromptSound = OneShot.Load("ambushPrompt.wav", 0.5f, ModSound.GrapplePrompt);
    private const string TaskName = "FLD_PANEL_WIRE_TARGET";
    private const int OffShown = 0x20;
    private const int OffAnchor = 0x30;
    private const int GrappleAction = 58;
    private const int LookUpAction = 28;
    /// <summary>
    /// The anchor last spoken, as whole numbers. It is cleared whenever the prompt is hidden, so
    /// the same anchor is spoken again the next time it is offered.
    /// </summary>
    private (int X, int Y, int Z)? _said;
    (int X, int Y, int Z)? _zoneSaid;
    long _zoneSince, _zoneNextRead, _zoneSaidAt;
    (int X, int Y, int Z)? _zoneIn;
    bool _zoneDone;
    /// <summary>
    /// Zone checks run every 250 ms. Joker must stay 500 ms in one zone, and the same zone stays
    /// silent for 8 s after it was spoken.
    /// </summary>
    const long ZoneEveryMs = 250, ZoneSettleMs = 500, ZoneAgainMs = 8000;

    internal GrappleGuide()
    {
        // A background thread, so it never keeps the process alive on exit.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.GrappleGuide" }.Start();
    }

    void Run()
    {
        while (true)
        {
            Thread.Sleep(80);
            // A failing tick is logged and followed by a one-second pause, so the loop keeps
            // running without flooding the log.
            try { Tick(); }
            catch (Exception ex) { Utils.LogError($"[Grapple] {ex.GetType().Name}: {ex.Message}"); Thread.Sleep(1000); }
        }
    }

    unsafe void Tick()
    {
        var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
        uint shown = 0;
        Anchor anchor = default;
        // anchor is a local, so its fixed buffer needs no pinning before the raw read.
        var pAnchor = anchor.At;
        // A failed read, a zero flag or a non-finite coordinate all count as no prompt shown.
        if (work == 0 || !Utils.TryReadRaw(work + OffShown, &shown, 4) || shown == 0
            || !Utils.TryReadRaw(work + OffAnchor, pAnchor, 12)
            || !float.IsFinite(*pAnchor) || !float.IsFinite(pAnchor[1]) || !float.IsFinite(pAnchor[2]))
        {
            _said = null;
            InZone();
            return;
        }

        // The game shows the prompt for this anchor, so the zone announcement for it is done.
        _zoneIn = ((int)*pAnchor, (int)pAnchor[1], (int)pAnchor[2]);
        _zoneDone = true;
        // Truncating to ints keeps small float changes of the same anchor from announcing it
        // again.
        var anchorKey = ((int)*pAnchor, (int)pAnchor[1], (int)pAnchor[2]);
        // _said is set only once these checks pass, so an anchor skipped here is still spoken when
        // they allow.
        if (_said == anchorKey || !Utils.GameHasFocus() || BattleState.InBattle) return;
        if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var px, out var py, out var pz)) return;
        _said = anchorKey;

        var dx = *pAnchor - px;
        var dy = pAnchor[1] - py;
        var dz = pAnchor[2] - pz;
        // Horizontal distance only, in units of 100 per meter: dx 300 and dz 400 give 500, "5
        // meters".
        var meters = MathF.Sqrt(dx * dx + dz * dz) / 100f;
        // Height under 150 units is not spoken; dy 260 rounds to "3 meters up".
        var altitude = MathF.Abs(dy) < 150 ? ""
            : $", {MathF.Round(MathF.Abs(dy) / 100f):F0} meters {(dy > 0 ? "up" : "down")}";
        var keys = KeyBindings.Keys(GrappleAction);
        var key = keys != null ? ": " + keys : "";
        // The compass word follows a sentence break, so its first letter is capitalized.
        var line = $"Grapple{key}. {char.ToUpperInvariant(Compass.Toward(dx, dz)[0])}{Compass.Toward(dx, dz)[1..]},"
                 + $" {meters:F0} meters{altitude}.";
        PromptSound?.Play();
        Speech.SayEventAsync(line);
        Utils.LogDebug($"[Grapple] anchor ({*pAnchor:F0}, {pAnchor[1]:F0}, {pAnchor[2]:F0}), shown 0x{shown:X}: {line}");
    }

    // Before the game offers the key: announces the anchor of the hook zone Joker stands in.
    void InZone()
    {
        var tick = Environment.TickCount64;
        if (tick < _zoneNextRead) return;
        _zoneNextRead = tick + ZoneEveryMs;
        if (!Field.TryGetCurrent(out var major, out _, out _)
            || !Field.IsMetaverse(major) || !Field.JokerCanMove())
            return;
        if (!Field.TryGetDungeonPosition(out var jx, out var jy, out var jz)
            || !HookZones.TryInside(new(jx, jy, jz), out var anchor))
        {
            // Leaving every zone resets the state, so coming back waits out the settle time again.
            _zoneIn = null;
            _zoneDone = false;
            return;
        }

        // Only after staying in the same zone for a while; passing through at a run says nothing.
        var spot = ((int)anchor.X, (int)anchor.Y, (int)anchor.Z);
        if (_zoneIn != spot)
        {
            _zoneIn = spot;
            _zoneSince = tick;
            _zoneDone = false;
            return;
        }

        // _zoneDone limits this to one announcement per stay in a zone.
        if (_zoneDone || tick - _zoneSince < ZoneSettleMs) return;
        _zoneDone = true;
        if (_zoneSaid == spot && tick - _zoneSaidAt < ZoneAgainMs) return;
        _zoneSaid = spot;
        _zoneSaidAt = tick;

        var dx = anchor.X - jx;
        var dy = anchor.Y - jy;
        var dz = anchor.Z - jz;
        var meters = MathF.Sqrt(dx * dx + dz * dz) / 100f;
        var altitude = MathF.Abs(dy) < 150 ? ""
            : $", {MathF.Round(MathF.Abs(dy) / 100f):F0} meters {(dy > 0 ? "up" : "down")}";

        // An anchor high above Joker needs the camera turned up before the key is offered.
        var lookUp = PromptZone.Anchor(anchor.X, anchor.Y, anchor.Z).AnchorHigh(jx, jy, jz)
            ? " Look up with " + (KeyBindings.Keys(LookUpAction) ?? "the camera") + "." : "";
        var line = $"Grappling Hook, {Compass.Toward(dx, dz)}, {meters:F0} meters{altitude}.{lookUp}";
        Speech.SayEventAsync(line);
        Utils.LogDebug(
            $"[Grapple] in its zone, the key not offered yet: anchor ({anchor.X:F0}, {anchor.Y:F0},"
            + $" {anchor.Z:F0}), Joker ({jx:F0}, {jy:F0}, {jz:F0}): {line}");
    }

    /// <summary>The anchor's three floats, read from work+0x30.</summary>
    private unsafe struct Anchor
    {
        public fixed float At[3];
    }
}
