/*
 * Watches named live field actors in the Metaverse from a background thread and speaks a line each
 * time one finishes moving to a new stop node. The line gives the actor's direction, distance and
 * height relative to Joker. The tracking state is used only by the polling thread and is reset
 * whenever the current area, block or field changes.
 */
using System.Numerics;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

internal sealed class ChaseLine
{
    private const int EveryMs = 200;
    private const float HeightStep = 150;
    private readonly Dictionary<int, Field.LiveNpc> _live = new();
    /// <summary>
    /// Holds the last stop node seen for each actor id; _running marks actors whose stop node
    /// changed and who have not yet arrived.
    /// </summary>
    private readonly Dictionary<int, int> _stopOf = new();
    private readonly HashSet<int> _running = new();
    private (int, int, int) _field = (-1, -1, -1);

    internal ChaseLine()
    {
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.ChaseLine" }.Start();
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(EveryMs);
            // An exception is logged and followed by an extra one-second pause, so the loop keeps
            // running.
            try { Tick(); }
            catch (Exception exception) { Utils.LogError($"[Chase] {exception.GetType().Name}: {exception.Message}"); Thread.Sleep(1000); }
        }
    }

    private void Tick()
    {
        if (!Field.TryGetCurrent(out var area, out var block, out var field) || !Field.IsMetaverse(area)) { Forget((-1, -1, -1)); return; }
        if ((area, block, field) != _field) Forget((area, block, field));
        if (!Field.TryGetLiveNpcs(_live)) return;

        foreach (var (actorId, actor) in _live)
        {
            if (actor.StopNode < 0) continue;
            var name = FieldNavigator.GivenName(actor);
            if (name is null) continue;
            if (actor.Model is not { } at) continue;
            // On an actor's first sighting, its stop node is only recorded, so stops that already
            // exist are never announced.
            if (!_stopOf.TryGetValue(actorId, out var had)) { _stopOf[actorId] = actor.StopNode; continue; }

            if (actor.StopNode != had) { _stopOf[actorId] = actor.StopNode; _running.Add(actorId); }
            // The arrival is announced when the path node reaches the stop node. If Joker cannot
            // move, the actor stays marked and is checked again on the next tick.
            if (!_running.Contains(actorId) || actor.PathNode != actor.StopNode || !Field.JokerCanMove()) continue;
            _running.Remove(actorId);
            if (!Field.TryGetDungeonPosition(out var jokerX, out var rise, out var jokerZ)) continue;
            // Horizontal distance divided by 100, so 1234 units reads as "12 meters" and 850 units
            // as "8.5 meters".
            float steps = MathF.Sqrt((at.Item1 - jokerX) * (at.Item1 - jokerX) + (at.Item3 - jokerZ) * (at.Item3 - jokerZ)) / 100;
            var heard = $"{(steps < 10 ? $"{steps:F1}" : $"{steps:F0}")} meters";
            float vertical = at.Item2 - rise;
            var level = vertical > HeightStep ? ", above" : vertical < -HeightStep ? ", below" : "";
            var line = $"{name}, {Compass.Toward(at.Item1 - jokerX, at.Item3 - jokerZ)}, {heard}{level}.";
            Speech.SayEventAsync(line);
            Utils.Log($"[Chase] {name} stopped at node {actor.StopNode} ({at.Item1:F0}, {at.Item2:F0}, {at.Item3:F0}): {line}");
        }
    }

    private void Forget((int, int, int) field)
    {
        _field = field;
        _stopOf.Clear();
        _running.Clear();
    }
}
