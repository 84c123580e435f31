namespace p5r.accessibility.Components;

// Tracks P5R's current game sequence (field, cutscene, movie, dungeon results) and announces
// transitions, as reported by p5rpc.lib.
internal class SequenceTracker {
    private readonly p5rpc.lib.interfaces.ISequencer _sequencer;
    private string? _lastSpoken;

    // The last event is published as one boxed record, so a reader on another thread
    // never sees a half-written value.
    private static volatile EventIdBox? _lastEvent;

    internal SequenceTracker(p5rpc.lib.interfaces.IP5RLib lib) {
        _sequencer = lib.Sequencer;
        _sequencer.SequenceChanged += OnSequenceChanged;
        _sequencer.EventStarted += OnEventStarted;
        Utils.Log("[Sequence] Tracker attached (SequenceChanged + EventStarted).");
    }


    private void OnSequenceChanged(p5rpc.lib.interfaces.Sequence.SequenceInfo info) {
        Current = info.CurrentSequence;

        // Speak only the named states, and never the same one twice in a row.
        string? name = info.CurrentSequence switch {
            p5rpc.lib.interfaces.Sequence.SequenceType.Field => "Field",
            p5rpc.lib.interfaces.Sequence.SequenceType.Cutscene => "Cutscene",
            p5rpc.lib.interfaces.Sequence.SequenceType.Movie => "Movie",
            p5rpc.lib.interfaces.Sequence.SequenceType.DungeonResults => "Dungeon results",
            _ => null
        };
        // Unnamed states leave _lastSpoken alone. So Field, then an unnamed state, then Field
        // again says "Field" only once.
        if (name is not null && name != _lastSpoken) {
            _lastSpoken = name;
            Speech.SayEventAsync(name);
        }

        Utils.Log($"[Sequence] {info.LastSequence} -> {info.CurrentSequence}"
            + (info.EventInfo is { } e ? $" (event {e.Major}_{e.Minor})" : ""));
    }


    // Every event starting, by id.
    private void OnEventStarted(p5rpc.lib.interfaces.Sequence.EventInfo info) {
        // Serial bumps on every start - so an event that re-runs under the same id
        // still reads as a fresh event to a caller polling on the speech worker.
        EventId prev = LastEvent;
        // Before any event, LastEvent reads (0, 0, 0), so the first start gets serial 1. Running
        // the same id again gives serial 2.
        LastEvent = new EventId(info.Major, info.Minor, prev.Serial + 1);

        Utils.Log($"[Sequence] EventStarted: major={info.Major} minor={info.Minor}");
    }


    internal static EventId LastEvent {
        // Before the first event there is no box, so this returns serial 0.
        get => _lastEvent?.Value ?? new EventId(0, 0, 0);
        // Each write builds a fresh box and swaps in the reference.
        private set => _lastEvent = new EventIdBox(value);
    }

    /// <summary>
    /// Reads as -1 until the first SequenceChanged sets it, so it matches none of the four named
    /// states above.
    /// </summary>
    internal static p5rpc.lib.interfaces.Sequence.SequenceType Current { get; private set; } = unchecked((p5rpc.lib.interfaces.Sequence.SequenceType)(-1));


    // Serial bumps on every event start even when (Major, Minor) repeats back-to-back.
    internal readonly record struct EventId(int Major, int Minor, int Serial);

    private sealed record EventIdBox(EventId Value);
}
