/*
 * Gives a spoken, sound-cued cursor over the game's maps: a Palace road-map page, a Mementos
 * floor, a real-world street map, or a free cursor opened from the minimap. Hotkey callbacks only
 * queue actions on _jobs. One background thread runs those actions in order and, between them,
 * calls Watch about every 200 ms to notice a map appearing, a page turning or the map going away,
 * so nearly all state is touched from that thread alone. Opening fills the cursor state (Arm for
 * drawn pages, OpenMementos for Mementos), the key actions move or describe the cursor, and Close
 * clears it again. Speech names what lies under or near the cursor, while Tick and Bump play short
 * placed sounds through NavAudio.
 */
using p5r.accessibility.Audio;
using p5r.accessibility.Input;
using p5r.accessibility.Native;
using System.Collections.Concurrent;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

internal sealed class MapScreen
{
    /// <summary>
    /// Static and volatile because hotkey callbacks on other threads read it to decide whether to
    /// queue a job, while the Run thread writes it in the open methods and Close.
    /// </summary>
    internal static volatile bool IsOpen;
    /// <summary>
    /// Length of one zoomed step in world centimetres; Move turns it into pixels by dividing by the
    /// map's Scale (cm per pixel), and Glide reports each step as one meter.
    /// </summary>
    private const float StepCm = 100f;
    /// <summary>
    /// Reach in centimetres within which things are announced on arrival or listed by Here.
    /// </summary>
    private const float NearCm = 120f;
    /// <summary>
    /// Anything in _near farther than this is forgotten, so it will be announced again on a later
    /// approach; the gap between NearCm and AwayCm stops an item being repeated as the cursor
    /// wobbles at the edge of its reach.
    /// </summary>
    private const float AwayCm = 250f;
    /// <summary>
    /// Largest flat distance from the cursor to the start of an action edge that TryCross will
    /// take.
    /// </summary>
    private const float CrossReachCm = 150f;
    /// <summary>
    /// In zoomed mode, a bookmark within this flat distance of the cursor counts as under it, so
    /// the bookmark key removes it instead of setting a new one.
    /// </summary>
    private const float BookmarkCm = 150f;
    /// <summary>
    /// Most zoomed steps one Glide takes before it stops and reports the distance.
    /// </summary>
    private const int GlideMax = 80;
    /// <summary>
    /// Given to GapFrames of each voice whenever Play starts it.
    /// </summary>
    private const int NoRepeat = 2_646_000;
    private readonly BeaconVoice _tick;
    private readonly BeaconVoice _bump;
    private readonly BeaconVoice _wall;
    /// <summary>
    /// Handed to InputBlock.TakeKeys whenever a cursor opens; Close passes null to give them back.
    /// </summary>
    private static readonly int[] TakenDiks = [0x17, 0x24, 0x25, 0x26, 0xC7, 0x33, 0x2B, 0x0E];
    /// <summary>
    /// Tick count at which Watch silences all three voices and drops the audio request; 0 means no
    /// sound is pending. Play sets it.
    /// </summary>
    private long _soundEnds;
    /// <summary>
    /// Field ids the cursor currently shows. On a page that belongs to another field they differ
    /// from the _own fields, which hold where the player stands.
    /// </summary>
    private int _major = -1;
    private int _minor = -1;
    private int _div = -1;
    /// <summary>
    /// Index into _pm.Floors of the floor on show.
    /// </summary>
    private int _floor;
    private PalaceMap.Map? _pm;
    private MapDrawing? _draw;
    private WalkMap? _walk;
    /// <summary>
    /// _px and _py are the cursor in drawing pixels; _y is a world height used by Shows and AreaAt;
    /// _low and _high bound the floor's band of heights, with the low end included and the high end
    /// excluded.
    /// </summary>
    private float _px, _py, _y, _low, _high;
    /// <summary>
    /// Keys of things already announced, with their world x and z, so that walking around one spot
    /// does not repeat them.
    /// </summary>
    private readonly Dictionary<string, Vector2> _near = [];
    /// <summary>
    /// Direction and position of the last blocked move. A repeated press against the same wall from
    /// the same spot stays silent instead of bumping again.
    /// </summary>
    private Vector2 _blockedKey;
    private Vector2 _blockedAt;
    /// <summary>
    /// Last direction key and its time; a repeat of the same key within 400 ms counts as held.
    /// </summary>
    private Vector2 _lastKey;
    private long _lastStepAt;
    private long _pollAt;
    /// <summary>
    /// Polls in a row in which the open map was not seen; Watch closes at two, so one missed read
    /// does not close the cursor.
    /// </summary>
    private int _gone;
    (int Field, int Page) _turning = (-1, -1);
    (int Major, int Minor, int Div, int Page, int Floor) _failed = (-1, -1, -1, -1, -1);
    /// <summary>
    /// _blind marks a page with no cursor, and Ready then refuses every key. _threw is set after an
    /// exception and keeps Watch from reopening until no map is up.
    /// </summary>
    private bool _blind, _threw;
    /// <summary>
    /// Per fog-area flag, whether the area has been seen, read once per page through
    /// PalaceMap.Fogged; Arm clears it.
    /// </summary>
    private readonly Dictionary<uint, bool?> _fog = [];
    /// <summary>
    /// False: cursor keys move by whole grid squares. True: they take fine steps along the drawing
    /// or the walk map.
    /// </summary>
    private bool _zoomed;
    /// <summary>
    /// Pixel origin of the square grid, taken from the drawing's drawn bounds in Arm; Snap and
    /// DoorsIn align squares to it.
    /// </summary>
    private float _gx, _gy;
    /// <summary>
    /// Pixel indices (y * Width + x) of the last room described, so grid steps inside the same room
    /// do not repeat its size.
    /// </summary>
    private HashSet<int>? _roomPixels;
    /// <summary>
    /// Side of one grid square in drawing pixels.
    /// </summary>
    private float _sq = 1f;
    /// <summary>
    /// Queue that hotkey threads fill and Run empties one action at a time.
    /// </summary>
    private readonly BlockingCollection<Action> _jobs = new(new ConcurrentQueue<Action>());
    /// <summary>
    /// Decoded drawings shared by all instances, keyed by sheet pair and floor; a null value
    /// records a drawing that could not be had.
    /// </summary>
    private static readonly Dictionary<(int, int, int), MapDrawing?> _drawings = [];
    /// <summary>
    /// True when the page shown is the map of the field the player is in. Only then are the walk
    /// map, the player's position and door spots used.
    /// </summary>
    private bool _own;
    /// <summary>
    /// An opening line waits here until the game's own list opening has been heard or OpenWaitMs
    /// has passed, with its start time in _openAt.
    /// </summary>
    private string? _openLine;
    private long _openAt;
    private const long OpenWaitMs = 1500;
    /// <summary>
    /// Field and map the player was in when the cursor opened; page turns compare against them.
    /// </summary>
    private PalaceMap.Map? _ownPm;
    private int _ownMajor = -1, _ownMinor = -1, _ownDiv = -1;
    /// <summary>
    /// Road-map page and floor the cursor shows, or -1 when it shows none; Watch compares them with
    /// what the game reports.
    /// </summary>
    private int _page = -1, _pageFloor = -1;
    /// <summary>
    /// Non-null exactly while a Mementos floor is shown, which switches every key action to its
    /// M-prefixed form.
    /// </summary>
    private MementosFloor.State? _mm;
    /// <summary>
    /// Cursor and grid origin on a Mementos floor as world x and z, with z kept in the Y component.
    /// </summary>
    private Vector2 _mAt, _mOrigin;
    private Vector3 _mWalk;
    /// <summary>
    /// Heading of the last successful zoomed move; it is passed back to CursorStep only while the
    /// key is held after a move, so a held key keeps following the track.
    /// </summary>
    private Vector2 _mHeading;
    private bool _mMoved;
    private int _mPiece = -1;
    /// <summary>
    /// Square side on a Mementos floor in centimetres; OpenMementos sets it to half of a piece's
    /// Half.
    /// </summary>
    private float _mSq = 800f;
    /// <summary>
    /// Spacing in centimetres of the sample points MSquare tests inside a square.
    /// </summary>
    private const float MSample = 100f;
    /// <summary>
    /// _street marks a real-world map. _placeless marks one whose drawing cannot be placed against
    /// world positions, so the cursor starts in the middle and the player's place is unknown.
    /// </summary>
    private bool _street, _placeless;
    /// <summary>
    /// Volatile because the minimap hotkey callback reads it off the Run thread.
    /// </summary>
    private volatile bool _free;
    /// <summary>
    /// Limit handed to MapDrawing.RoomAt on every room lookup.
    /// </summary>
    private const int RoomMax = 400_000;

    /// <summary>
    /// Key identifies a thing for the _near bookkeeping, Text is what is spoken, and At is its
    /// world x and z.
    /// </summary>
    private readonly record struct Thing(string Key, string Text, Vector2 At);

    internal MapScreen()
    {
        // Each voice gets an empty buffer when its sound file cannot be loaded, and all three are
        // added to NavAudio's inputs once here.
        _tick = new BeaconVoice(NavAudio.Format, BeaconVoice.TryLoadMono("mapCursor.wav", out var cd) ? cd : [], 0)
        { Muffle = BackMuffle.Strong };
        _bump = new BeaconVoice(NavAudio.Format, BeaconVoice.TryLoadMono("bump3.wav", out var bd) ? bd : [], 0);
        _wall = new BeaconVoice(NavAudio.Format, BeaconVoice.TryLoadMono("bump2.wav", out var wd) ? wd : [], 0)
        { Muffle = BackMuffle.Strong };
        NavAudio.AddInput(_tick);
        NavAudio.AddInput(_bump);
        NavAudio.AddInput(_wall);
        // The four direction keys are registered twice: without shift they call Step, with shift
        // they call Shifted. Both kinds are allowed to repeat while held.
        Key("map screen north", 0x49, () => Step(new Vector2(0, -1)), false, true);
        Key("map screen west", 0x4A, () => Step(new Vector2(-1, 0)), false, true);
        Key("map screen south", 0x4B, () => Step(new Vector2(0, 1)), false, true);
        Key("map screen east", 0x4C, () => Step(new Vector2(1, 0)), false, true);
        Key("map screen room north", 0x49, () => Shifted(new Vector2(0, -1)), true);
        Key("map screen room west", 0x4A, () => Shifted(new Vector2(-1, 0)), true);
        Key("map screen room south", 0x4B, () => Shifted(new Vector2(0, 1)), true);
        Key("map screen room east", 0x4C, () => Shifted(new Vector2(1, 0)), true);
        // Zoom fires only without shift. Home, Where and Here pass a null shift, which leaves the
        // shift state unchecked.
        Key("map screen zoom", 0x09, Zoom, false);
        Key("map screen home", 0x24, Home);
        Key("map screen where", 0xBC, Where);
        Key("map screen here", 0xDC, Here);
        // The same key also appears below with shift for teleport; the bookmark is set only
        // without shift and does not repeat.
        Key("map screen bookmark", 0x08, Bookmark, false);
        // Registered directly rather than through Key because it must work while no map is open.
        // When a cursor is open it acts only in free mode; otherwise it needs the minimap on and
        // MapCursor closed.
        Hotkeys.Register("map screen on the minimap", 0x47, () =>
        {
            var here = IsOpen ? _free : MapCursor.MinimapOn && !MapCursor.IsOpen;
            if (here) _jobs.Add(ToggleFree);
        }, null, false, Hotkeys.KeyMode.Both, false, null);
        // Only the free cursor closes on this key. The road-map modes close when Watch sees the
        // game's map go away.
        Key("map screen close", 0x1B, () => { if (_free) { Close(); Speech.SayAsync("Map cursor closed.", true); } });
        // Guide and teleport act only in free mode; FreeLeave checks _free itself.
        Key("map screen guide", 0x50, () => FreeLeave(FieldNavigator.GuideToPoint), false);
        Key("map screen teleport", 0x08, () => FreeLeave(FieldNavigator.TeleportToPoint), shift: true, repeat: false);
        // A background thread, so it never keeps the process alive; it runs Run for the life of
        // the object.
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.MapScreen" }.Start();
    }

    /// <summary>
    /// Jobs are queued only while a cursor is open. A repeating key is dropped once three or more
    /// jobs are waiting, so a held key cannot pile up moves that finish long after release.
    /// </summary>
    private void Key(string name, int vk, Action job, bool? shift = null, bool repeat = false) =>
        Hotkeys.Register(name, vk, () => { if (IsOpen && (!repeat || _jobs.Count < 3)) _jobs.Add(job); },
            shift, false, Hotkeys.KeyMode.Map, repeat, false);

    /// <summary>The opening line, said once the field list's own opening has played.</summary>
    private void SayOpening(string line)
    {
        // Run speaks the line later, once the game's own list opening has had its turn.
        _openLine = line;
        _openAt = Environment.TickCount64;
    }

    private void Run()
    {
        // TryTake waits up to 100 ms, so Watch still runs when no keys come in; Watch does its own
        // 200 ms throttling.
        for (; ; )
        {
            try
            {
                if (_jobs.TryTake(out var job, 100))
                {
                    // Any key action cancels an opening line that has not been spoken yet, so it
                    // never talks over the user's first move.
                    _openLine = null;
                    job();
                }
                // Spoken once the field list has played its opening no more than one second before
                // the cursor opened, or after OpenWaitMs with no such opening.
                if (_openLine is not null && (FieldMap.ListIntroAt >= _openAt - 1000
                    || Environment.TickCount64 - _openAt > OpenWaitMs))
                {
                    Speech.SayEventAsync(_openLine);
                    _openLine = null;
                }
                Watch();
            }
            catch (Exception e)
            {
                // A failing action or poll is logged and the cursor is closed; _threw then blocks
                // reopening until the game's map has gone away. The pause keeps a steady fault
                // from flooding the log.
                Utils.LogError($"[MapScreen] {e.GetType().Name}: {e.Message}");
                _threw = true;
                try { Close(); } catch { }
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>The page and floor the game's road map shows, while it is open.</summary>
    private static unsafe bool MapState(out int page, out int floor)
    {
        // The road-map task's work block is read at fixed offsets as 4-byte integers. Any failed
        // read, an open state outside 2 to 3, a page outside 0 to 23 or a floor outside 0 to 7
        // means no map.
        floor = page = -1;
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("road map(FLD)"));
        int open = 0, fragment = 0, sheet = 0;
        if (node == 0 || !Utils.TryReadRaw(node + 0x158, &open, 4) || open is < 2 or > 3)
            return false;
        if (!Utils.TryReadRaw(node + 0xe8, &fragment, 4)
            || !Utils.TryReadRaw(node + 0x1f4, &sheet, 4)
            || fragment < 0 || fragment >= 24 || sheet is < 0 or >= 8)
            return false;
        page = fragment;
        floor = sheet;
        return true;
    }

    private void Watch()
    {
        // Checked on every pass, before the 200 ms throttle, so sounds stop close to the end time
        // Play set.
        if (_soundEnds != 0 && Environment.TickCount64 >= _soundEnds)
        {
            _tick.Playing = _bump.Playing = _wall.Playing = false;
            _soundEnds = 0;
            NavAudio.SetWant(this, false);
        }
        var tick = Environment.TickCount64;
        // The remaining checks run at most once every 200 ms.
        if (tick - _pollAt < 200) return;
        _pollAt = tick;
        // While a bookmark exists and the player is free to move outside battle, the current field
        // is passed to CustomBookmarks.Forget on every poll.
        if (CustomBookmarks.Current is not null && !BattleState.InBattle
            && Field.JokerCanMove() && Field.TryGetCurrent(out var cf, out var cm, out var cd))
            CustomBookmarks.Forget(cf, cm, cd);
        // Free mode closes on battle, on leaving the field it opened in, or when the game has
        // focus but the player cannot move. It returns before the page logic because free mode
        // follows no road-map page.
        if (IsOpen && _free)
        {
            var here = Field.TryGetCurrent(out var f, out var m, out _) && f == _ownMajor && m == _ownMinor;
            if (BattleState.InBattle || !here || (Utils.GameHasFocus() && !Field.JokerCanMove()))
                Close();
            return;
        }
        // Maps are looked for only while the player cannot move. The Mementos menu node takes
        // precedence, and road-map and street checks are skipped while it is up.
        var frozen = !Field.JokerCanMove();
        var menu = frozen && (nuint)TaskRegistry.FindNode("at_dng_r_menu") > 0;
        var fragment = -1;
        var sheet = -1;
        var map = !menu && frozen && MapState(out fragment, out sheet);
        var roadUp = !menu && frozen && StreetMapUp();
        if (IsOpen)
        {
            // Which signal keeps the cursor alive depends on the mode: the menu node for Mementos,
            // the street check on real-world maps, the road-map state otherwise.
            var live = _mm is not null ? menu : _street ? roadUp : map;
            if (BattleState.InBattle || (!live && ++_gone >= 2))
            {
                Close();
                return;
            }
            if (!live) return;
            _gone = 0;
            if (_mm is not null || _street) return;
            // A page turn is taken only when the same new page and floor are seen on two polls in
            // a row. For example, showing (2, 0): poll one sees (3, 1) and stores it in _turning,
            // poll two sees (3, 1) again and calls SetPage.
            if (fragment == _page && sheet == _pageFloor)
            {
                _turning = (-1, -1);
                return;
            }
            if (_turning != (fragment, sheet))
            {
                _turning = (fragment, sheet);
                return;
            }
            _turning = (-1, -1);
            SetPage(fragment, sheet, false);
            return;
        }
        // Nothing is up, so the failure and exception marks are reset; the next time a map appears
        // the open is tried again.
        if (!map && !menu && !roadUp)
        {
            _failed = (-1, -1, -1, -1, -1); _threw = false;
            return;
        }
        // No cursor opens while MapCursor is open, while the game lacks focus, or after an
        // exception until the map has closed.
        if (MapCursor.IsOpen || !Utils.GameHasFocus() || _threw) return;
        if (menu) OpenMementos();
        else if (roadUp) OpenStreet();
        else Open(fragment, sheet);
    }

    private void OpenMementos()
    {
        // Needs a generated Mementos floor for the current field.
        if (!Field.TryGetCurrent(out var major, out var minor, out var div) || !MementosFloor.IsGenerated(major, minor)) return;
        // The -2, -2 page marks a failed Mementos open for this field; it is not retried until the
        // menu closes.
        if (_failed == (major, minor, div, -2, -2)) return;
        var s = MementosFloor.For(major, minor);
        // Opening needs at least one piece, the walk map and the player's position.
        if (s?.Pieces is not { Count: > 0 } || WalkMap.For(major, minor) is not { } walk
            || !Field.TryGetDungeonPosition(out var x, out _, out var z))
        {
            _failed = (major, minor, div, -2, -2);
            return;
        }
        // The piece under the player, or failing that the piece whose centre is nearest on the
        // flat.
        var piece = MementosFloor.PieceAt(s.Pieces, s.Half, x, z);
        if (piece < 0)
            piece = Enumerable.Range(0, s.Pieces.Count).MinBy(i => Flat(s.Pieces[i].X, s.Pieces[i].Z, x, z));
        (_major, _minor, _div) = (major, minor, div);
        (_mm, _walk, _mPiece) = (s, walk, piece);
        _own = true;
        _blind = false;
        _gone = 0;
        _zoomed = false;
        // Squares are half of Half wide, and the origin puts square centres inside the first
        // piece. With Half 1600: _mSq is 800 and the origin is X - 1600 + 400, so centres fall at
        // X - 1200, -400, 400 and 1200, four squares across the piece's 3200 cm.
        _mSq = s.Half / 2f;
        _mOrigin = new Vector2(s.Pieces[0].X - s.Half + _mSq / 2f, s.Pieces[0].Z - s.Half + _mSq / 2f);
        _mAt = MSnap(new Vector2(x, z));
        _near.Clear();
        _blockedKey = default;
        _lastKey = default;
        // All opens do the same three steps: mark open, switch hotkeys to map mode and take the
        // movement keys from the game.
        IsOpen = true; Hotkeys.MapMode = true; InputBlock.TakeKeys(TakenDiks);
        SayOpening("Map. Cursor on you. " + MementosFloor.PieceLine(walk, s, piece, false));
        Utils.Log($"[MapScreen] Mementos {major}_{minor}: {s.Pieces.Count} pieces, {s.Explored.Count} explored, cursor on piece {piece}, squares of {_mSq / 100f:F0} m");
    }

    /// <summary>
    /// Rounds to the nearest square centre measured from _mOrigin. With origin 0 and _mSq 800, x =
    /// 1000 gives round(1.25) = 1, so 800.
    /// </summary>
    private Vector2 MSnap(Vector2 p) =>
        new(_mOrigin.X + MathF.Round((p.X - _mOrigin.X) / _mSq) * _mSq,
            _mOrigin.Y + MathF.Round((p.Y - _mOrigin.Y) / _mSq) * _mSq);

    /// <summary>
    /// Describes one Mementos square by sampling it on a grid of points every MSample centimetres.
    /// The count per side is _mSq / 100, at least 1, so 800 gives 8 by 8 samples, each in the
    /// middle of its cell.
    /// </summary>
    private MapGrid.Square MSquare(Vector2 mid)
    {
        var s = _mm!;
        var walk = _walk!;
        var n = Math.Max(1, (int)MathF.Round(_mSq / 100f));
        var ox = mid.X - _mSq / 2f;
        var oz = mid.Y - _mSq / 2f;
        int PieceOf(int i, int j) =>
            MementosFloor.PieceAt(s.Pieces, s.Half, ox + (i + 0.5f) * MSample, oz + (j + 0.5f) * MSample);
        // A sample is open only inside an explored piece where the walk map has an open point
        // between 800 below and 1200 above the piece's height.
        bool Open(int i, int j)
        {
            var p = PieceOf(i, j);
            if (p < 0 || !s.Explored.Contains(p)) return false;
            var part = s.Pieces[p];
            return walk.OpenPointsAt(ox + (i + 0.5f) * MSample, oz + (j + 0.5f) * MSample, part.Y - 800f, part.Y + 1200f).Any();
        }
        bool Drawn(int i, int j) => PieceOf(i, j) >= 0;
        // Inside a piece that has not been explored yet.
        bool Unseen(int i, int j)
        {
            var p = PieceOf(i, j);
            return p >= 0 && !s.Explored.Contains(p);
        }
        // The last predicate is always false, so no sample is ever reported as the fourth kind.
        return MapGrid.Read(0, 0, n, Open, Drawn, Unseen, (_, _) => false);
    }

    private void MGridStep(Vector2 key, bool held)
    {
        // A grid step moves a whole square. The target is refused when it has nothing drawn or is
        // all unexplored.
        var to = _mAt + key * _mSq;
        var sq = MSquare(to);
        if (MapGrid.Empty(sq) || MapGrid.Unexplored(sq))
        {
            // Stays quiet only when the key is held, in the same direction, from the same spot
            // (within one unit), so each fresh press still bumps.
            var again = held && _blockedKey == key && Vector2.DistanceSquared(_blockedAt, _mAt) < 1f;
            (_blockedKey, _blockedAt) = (key, _mAt);
            if (!again)
            {
                Bump(key);
                Speech.SayAsync(MapGrid.Empty(sq) ? "Edge of the map." : "Unexplored.", true);
            }
            return;
        }
        _blockedKey = default;
        _mAt = to;
        var piece = MementosFloor.PieceAt(_mm!.Pieces, _mm.Half, to.X, to.Y);
        if (piece >= 0) _mPiece = piece;
        // The wall sound plays when the new square has no parts.
        Tick(sq.Parts.Count == 0);
        Say(MSquareWords(sq), false);
    }

    private List<string> MSquareWords(MapGrid.Square sq, bool you = true)
    {
        // Lists things whose position lies within the square's half-side on both axes, so this is
        // a square test, not a circle. "You" is sorted last or dropped, and equal names are
        // grouped: two "Shadow" entries become "2 Shadows".
        var words = new List<string> { MapGrid.Words(sq) };
        var half = _mSq / 2f;
        var names = MThings()
            .Where(t => (you || t.Key != "you") && MathF.Abs(t.At.X - _mAt.X) <= half && MathF.Abs(t.At.Y - _mAt.Y) <= half)
            .OrderBy(t => t.Key == "you")
            .Select(t => t.Text)
            .ToList();
        if (names.Count > 0)
            words.Add(string.Join(", ", names.GroupBy(n => n)
                .Select(g => g.Count() == 1 ? g.Key : $"{g.Count()} {g.Key}s")) + ".");
        return words;
    }

    private List<Thing> MThings()
    {
        var s = _mm!;
        var things = new List<Thing>();
        if (Field.TryGetDungeonPosition(out var x, out _, out var z))
            things.Add(new Thing("you", "You", new Vector2(x, z)));
        // Keys carry a pickup's index or a rounded position, so two items of the same kind stay
        // separate in _near.
        foreach (var (p, i) in s.Pickups.Select((p, i) => (p, i)).Where(t => !t.p.Taken))
            things.Add(new Thing($"pickup {i}", MementosFloor.PickupName(p.Kind), new Vector2(p.X, p.Z)));
        foreach (var g in s.ClosedGates)
            things.Add(new Thing($"door {g.X:F0},{g.Z:F0}", "Chained door", new Vector2(g.X, g.Z)));
        foreach (var w in s.WeakWalls)
            things.Add(new Thing($"wall {w.X:F0},{w.Z:F0}", "Weak wall", new Vector2(w.X, w.Z)));
        foreach (var (down, at) in MementosFloor.Escalators(s))
            things.Add(new Thing($"escalator {at.X:F0},{at.Z:F0}", down ? "Escalator down" : "Escalator up", new Vector2(at.X, at.Z)));
        if (s.Jose is { } jose && MementosFloor.JoseName() is { } name)
            things.Add(new Thing("jose", name, new Vector2(jose.X, jose.Z)));
        if (!s.InCar && s.Car is { } car)
            things.Add(new Thing("car", "Car", new Vector2(car.X, car.Z)));
        // Every bookmark uses the same key, so only one is tracked in _near at a time.
        foreach (var mark in CustomBookmarks.For(_major, _minor, _div))
            things.Add(new Thing("bookmark", "Bookmark", new Vector2(mark.X, mark.Z)));
        var shadows = new List<Shadows.Symbol>();
        if (Shadows.TryGet(shadows))
            foreach (var sh in shadows)
                things.Add(new Thing($"shadow {sh.Slot}", sh.TreasureDemon ? "Treasure Demon" : "Shadow", new Vector2(sh.X, sh.Z)));
        return things;
    }

    private void MWalk(Vector2 key, bool held)
    {
        var s = _mm!;
        // Zoomed Mementos steps follow the walk map's track through CursorStep rather than a fixed
        // grid.
        var move = _walk!.CursorStep(_mWalk, key.X, key.Y, held && _mMoved ? _mHeading : (Vector2?)null);
        var piece = move.Moved ? MementosFloor.PieceAt(s.Pieces, s.Half, move.To.X, move.To.Z) : -1;
        // A move counts only when it lands in an explored piece. "Unexplored." is said only when
        // the track did move; otherwise the bump alone signals the block.
        if (piece < 0 || !s.Explored.Contains(piece))
        {
            _mMoved = false;
            // Unlike the grid step, this repeat check ignores the position: a held key against the
            // same direction stays silent.
            var again = held && _blockedKey == key;
            _blockedKey = key;
            if (!again)
            {
                Bump(key);
                if (move.Moved) Speech.SayAsync("Unexplored.", true);
            }
            return;
        }
        _blockedKey = default;
        _mWalk = move.To;
        _mHeading = move.Heading;
        _mMoved = true;
        _mPiece = piece;
        _mAt = new Vector2(move.To.X, move.To.Z);
        Tick();
        // Forgets things now beyond AwayCm, then announces those within NearCm that are not yet in
        // _near.
        foreach (var gone in _near.Where(kv => Vector2.Distance(kv.Value, _mAt) > AwayCm).Select(kv => kv.Key).ToList())
            _near.Remove(gone);
        var parts = new List<string>();
        foreach (var t in MThings().Where(t => Vector2.Distance(t.At, _mAt) <= NearCm))
        {
            if (_near.ContainsKey(t.Key)) continue;
            _near[t.Key] = t.At;
            parts.Add(t.Text + ".");
        }
        Say(parts, held);
    }

    private void MovePiece(Vector2 key)
    {
        var s = _mm!;
        var from = s.Pieces[_mPiece];
        // Looks one full piece width (Half times two) away in the key's direction.
        var to = MementosFloor.PieceAt(s.Pieces, s.Half, from.X + key.X * s.Half * 2f, from.Z + key.Y * s.Half * 2f);
        if (to < 0 || !s.Explored.Contains(to))
        {
            Bump(key);
            Speech.SayAsync(to < 0 ? "No map " + Compass.Toward(key.X, key.Y) + "." : "Unexplored.", true);
            return;
        }
        var piece = s.Pieces[to];
        if (_zoomed)
        {
            // Zoomed, the cursor goes to a road point near the new piece, or to its centre when
            // none is found, and the announced-things set starts over.
            _mWalk = MementosFloor.RoadNear(_walk, piece) ?? new Vector3(piece.X, piece.Y, piece.Z);
            _mAt = new Vector2(_mWalk.X, _mWalk.Z);
            _mMoved = false;
            _near.Clear();
        }
        else _mAt += new Vector2(piece.X - from.X, piece.Z - from.Z);
        _mPiece = to;
        Tick();
        Speech.SayAsync(MementosFloor.PieceLine(_walk, s, to, true), true);
    }

    private Vector3? MGround()
    {
        var piece = _mm!.Pieces[_mPiece];
        // Searches rings from the square centre outwards in 50 cm steps up to half a square,
        // testing nine points per ring and returning the first open walk point. At radius 0 all
        // nine points are the centre.
        for (var r = 0f; r <= _mSq / 2f; r += 50f)
            foreach (var (dx, dz) in new[] { (0f, 0f), (r, 0f), (-r, 0f), (0f, r), (0f, -r), (r, r), (-r, r), (r, -r), (-r, -r) })
                foreach (var p in _walk!.OpenPointsAt(_mAt.X + dx, _mAt.Y + dz, piece.Y - 800f, piece.Y + 1200f))
                    return p;
        return null;
    }

    private void MZoom()
    {
        _blockedKey = default;
        _lastKey = default;
        if (!_zoomed)
        {
            // Zooming in needs a walkable point in the square. Things already near are marked as
            // heard, so the first step does not announce them.
            if (MGround() is not { } ground)
            {
                Speech.SayAsync("No track in this square to zoom in on.", true);
                return;
            }
            _mWalk = ground;
            _mAt = new Vector2(ground.X, ground.Z);
            _mMoved = false;
            _zoomed = true;
            _near.Clear();
            foreach (var t in MThings().Where(t => Vector2.Distance(t.At, _mAt) <= NearCm))
                _near[t.Key] = t.At;
            Speech.SayAsync("Zoomed in.", true);
            return;
        }
        _zoomed = false;
        // Zooming out snaps back to the square centre and reads the square aloud.
        _mAt = MSnap(_mAt);
        Speech.SayAsync("Zoomed out. " + string.Join(" ", MSquareWords(MSquare(_mAt))), true);
    }

    private string MWhere(Vector2 me)
    {
        // Counts are whole squares between the square the player is in and the cursor's square,
        // with north meaning smaller z. With the player snapped to (0, 0), the cursor at (1600,
        // -800) and _mSq 800: east = 2, north = 1, giving "1 square north and 2 squares east of
        // you."
        static string Count(int k, string way) => $"{Math.Abs(k)} {(Math.Abs(k) == 1 ? "square" : "squares")} {way}";
        var you = MSnap(me);
        var cursor = _zoomed ? MSnap(_mAt) : _mAt;
        var east = (int)MathF.Round((cursor.X - you.X) / _mSq);
        var north = (int)MathF.Round((you.Y - cursor.Y) / _mSq);
        var parts = new List<string>();
        if (north != 0) parts.Add(Count(north, north > 0 ? "north" : "south"));
        if (east != 0) parts.Add(Count(east, east > 0 ? "east" : "west"));
        return parts.Count == 0 ? "On you." : string.Join(" and ", parts) + " of you.";
    }

    private int JokerPiece(out Vector3 at)
    {
        // at stays default when there is no Mementos state or no position; callers read default as
        // no position.
        at = default;
        var s = _mm;
        if (s is null || !Field.TryGetDungeonPosition(out var x, out var y, out var z)) return -1;
        at = new Vector3(x, y, z);
        return MementosFloor.PieceAt(s.Pieces, s.Half, x, z);
    }

    private void Open(int page, int floor)
    {
        // Only for Metaverse fields that are not generated Mementos floors.
        if (!Field.TryGetCurrent(out var major, out var minor, out var div)
            || !Field.IsMetaverse(major) || MementosFloor.IsGenerated(major, minor)) return;
        if (_failed == (major, minor, div, page, floor)) return;
        var pm = PalaceMap.For(major, minor, div, false);
        if (pm is null) return;
        (_ownMajor, _ownMinor, _ownDiv, _ownPm) = (major, minor, div, pm);
        if (!SetPage(page, floor, true)) { _ownPm = null; _failed = (major, minor, div, page, floor); return; }
        _gone = 0; _zoomed = false; IsOpen = true; Hotkeys.MapMode = true; InputBlock.TakeKeys(TakenDiks);
    }

    private bool SetPage(int page, int floor, bool opening)
    {
        // Stored before any check, so Watch treats this page as handled even when it has no cursor
        // and does not keep asking for it.
        _page = page;
        _pageFloor = floor;
        var own = _ownPm;
        if (own is null) return false;
        // The page may belong to the player's own map or to another field of the same group.
        var pg = PalaceMap.PageAt(page, own.Group);
        if (pg is null) return Unread(opening, "", $"page {page} floor {floor}: unknown");
        // On the player's own map, the floor index is kept only if that floor really carries this
        // page. Otherwise the page's own field map is loaded and searched for the floor whose Page
        // matches.
        var mine = floor < own.Floors.Length && own.Floors[floor].Page == pg.Elem;
        PalaceMap.Map? pm;
        if (mine) pm = own;
        else
        {
            pm = PalaceMap.For(pg.Major, pg.Minor, pg.Div, false);
            if (pm is not null && (floor >= pm.Floors.Length || pm.Floors[floor].Page != pg.Elem))
                floor = Array.FindIndex(pm.Floors, f => f.Page == pg.Elem);
        }
        if (pm is null || floor < 0)
            return Unread(opening, pg.Title, $"page {page} ({pg.Title}): no floor of it");
        if (floor >= pm.Floors.Length || Drawing(pm, floor) is not { } draw)
            return Unread(opening, pg.Title, $"page {page} ({pg.Title}): no drawing for sheet {pm.Sheet.Item1}_{pm.Sheet.Item2} floor {floor}");
        var low = pm.Floors[floor].Low;
        var high = pm.Floors[floor].High;
        // Default cursor height is the middle of the floor band. If one side is open-ended it is
        // 200 from the finite side: low -infinity and high 500 give 300.
        var cy = float.IsNegativeInfinity(low) ? high - 200f : float.IsPositiveInfinity(high) ? low + 200f : (low + high) / 2f;
        (float, float) at;
        string where;
        var shownFloor = floor;
        // Cursor start, first match wins: the player, when the page is their own and they stand on
        // this floor; then a shown mark of type 3, 4, 24 or 25, type 4 first; then the middle of
        // the drawing. With none of these the page has no cursor.
        if (mine && Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z) && pm.FloorOf(y) == floor)
        {
            at = pm.Pixel(x, z);
            cy = y;
            where = "Cursor on you.";
        }
        else if ((pm.Marks ?? Array.Empty<PalaceMap.Icon>())
            .Where(m => m.Floor == shownFloor && m.Shown && m.Type is 3 or 4 or 24 or 25)
            .OrderBy(m => m.Type == 4 ? 0 : 1)
            .FirstOrDefault() is { } mark)
        {
            at = pm.Pixel(mark.X, mark.Z);
            where = "Cursor at the " + mark.Name.ToLowerInvariant() + ".";
        }
        else if (Middle(draw) is { } middle)
        {
            at = middle;
            where = "Cursor in the middle.";
        }
        else return Unread(opening, pg.Title, $"page {page} ({pg.Title}): nothing drawn");
        Arm(pm, draw, floor, at, cy, mine);
        var title = pg.Title.Length > 0 ? pg.Title : pm.Floors[floor].Title;
        var line = (opening ? "Map, " : "") + title + ". " + where;
        // At opening the line is delayed by SayOpening. On a page turn it goes as event speech
        // while the field list is up, otherwise it interrupts.
        if (opening) SayOpening(line);
        else if (FieldMap.ListUp) Speech.SayEventAsync(line);
        else Speech.SayAsync(line, true);
        Utils.Log($"[MapScreen] page {page} floor {floor} ({title}): field {_major}_{_minor} div {_div}, sheet {pm.Sheet.Item1}_{pm.Sheet.Item2}, own {_own}, {draw.Width}x{draw.Height} px, cursor at ({_px:F0}, {_py:F0}), squares of {MathF.Round(_sq * pm.Scale / 100f):F0} m");
        return true;
    }

    private void Arm(PalaceMap.Map pm, MapDrawing draw, int floor, (float X, float Y) at, float cy, bool mine)
    {
        // Everything tied to the previous page is reset here, and the walk map is loaded only for
        // the player's own field.
        _own = mine;
        _placeless = false;
        (_major, _minor, _div) = _own ? (_ownMajor, _ownMinor, _ownDiv) : (pm.Major, pm.Minor, pm.Div);
        _pm = pm;
        _draw = draw;
        _floor = floor;
        _walk = _own ? WalkMap.For(_ownMajor, _ownMinor) : null;
        _low = pm.Floors[floor].Low;
        _high = pm.Floors[floor].High;
        _y = cy;
        _px = at.X;
        _py = at.Y;
        _near.Clear();
        _blockedKey = default;
        _lastKey = default;
        _fog.Clear();
        _blind = false;
        var bounds = draw.DrawnBounds();
        // The grid square is sized from the longest side of the drawn area: pixels times Scale
        // gives centimetres, MapGrid.SquareMeters picks a size in meters, and times 100 divided by
        // Scale turns it back into pixels. A drawing with no drawn bounds gives size 0 and uses
        // the cursor as origin.
        float size = bounds is { } b ? Math.Max(b.Item3 - b.Item1, b.Item4 - b.Item2) + 1 : 0;
        _sq = MapGrid.SquareMeters(size * pm.Scale) * 100f / pm.Scale;
        if (bounds is { } o) (_gx, _gy) = MapGrid.Origin(o.Item1, o.Item2, _sq);
        else (_gx, _gy) = (at.X, at.Y);
        _roomPixels = null;
        // The cursor starts on a square centre, and things already near it are marked as heard so
        // the first move does not list them.
        Snap();
        foreach (var t in Things(NearCm))
            _near[t.Key] = t.At;
    }

    private static unsafe bool StreetMapUp()
    {
        // The same open check as MapState, but it holds only outside the Metaverse.
        var node = TaskRegistry.WorkOf(TaskRegistry.FindNode("road map(FLD)"));
        int open = 0;
        if (node == 0 || !Utils.TryReadRaw(node + 0x158, &open, 4) || open is < 2 or > 3)
            return false;
        return Field.TryGetCurrent(out var major, out _, out _) && !Field.IsMetaverse(major);
    }

    private bool OpenStreet()
    {
        if (!Field.TryGetCurrent(out var major, out var minor, out var div)) return false;
        // The -3, -3 page marks a street open for this field. It is set before the attempt, so a
        // street map is tried once per showing whether it works or not, and Watch resets it when
        // the map closes.
        if (_failed == (major, minor, div, -3, -3)) return false;
        if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z)) return false;
        _failed = (major, minor, div, -3, -3);
        var pm = PalaceMap.For(major, minor, div, true);
        var floor = pm?.Floors is { Length: > 0 } ? pm.FloorOf(y) : -1;
        var draw = pm is not null && floor >= 0 ? Drawing(pm, floor) : null;
        if (pm is null || draw is null)
        {
            SayOpening("No map here.");
            Utils.Log($"[MapScreen] real world {major}_{minor} div {div}: no drawing");
            return false;
        }
        // A map that cannot be placed against world positions opens in the middle of its drawing,
        // as not own and placeless, so player-based features are off.
        var middle = pm.Placed ? null : Middle(draw);
        if (!pm.Placed && middle is null)
        {
            SayOpening("No map here.");
            return false;
        }
        (_ownMajor, _ownMinor, _ownDiv, _ownPm) = (major, minor, div, pm);
        _street = true;
        if (middle is { } m)
        {
            Arm(pm, draw, floor, m, y, false);
            _placeless = true;
        }
        else Arm(pm, draw, floor, pm.Pixel(x, z), y, true);
        _gone = 0; _zoomed = false; IsOpen = true; Hotkeys.MapMode = true; InputBlock.TakeKeys(TakenDiks);
        var place = FieldNames.PlaceOf(major, minor, div);
        var head = !string.IsNullOrEmpty(place) ? "Map, " + place + ". " : "Map. ";
        SayOpening(head + (_placeless ? "Cursor in the middle. Your place on this map is not known." : "Cursor on you."));
        Utils.Log($"[MapScreen] real world {major}_{minor} div {div}: sheet {pm.Sheet.Item1}_{pm.Sheet.Item2} floor {floor} ({pm.Floors[floor].Title}), {draw.Width}x{draw.Height} px, cursor at ({_px:F0}, {_py:F0}), squares of {MathF.Round(_sq * pm.Scale / 100f):F0} m");
        return true;
    }

    private void ToggleFree()
    {
        // While any cursor is open this key closes only the free one.
        if (IsOpen)
        {
            if (_free)
            {
                Close();
                Speech.SayAsync("Map cursor closed.", true);
            }
            return;
        }
        if (MapCursor.IsOpen || !Field.JokerCanMove()) return;
        // When no free cursor can open here, the request is passed to MapCursor through
        // WalkMapWanted.
        if (!OpenFree()) MapCursor.WalkMapWanted = true;
    }

    private bool OpenFree()
    {
        if (!Field.TryGetCurrent(out var major, out var minor, out var div) || MementosFloor.IsGenerated(major, minor)) return false;
        if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z)) return false;
        var metaverse = Field.IsMetaverse(major);
        var pm = PalaceMap.For(major, minor, div, !metaverse);
        // Needs a map that can be placed against world positions and has floors, since the cursor
        // starts on the player.
        if (pm is null || !pm.Placed || pm.Floors is not { Length: > 0 }) return false;
        var floor = pm.FloorOf(y);
        var draw = Drawing(pm, floor);
        if (draw is null) return false;
        (_ownMajor, _ownMinor, _ownDiv, _ownPm) = (major, minor, div, pm);
        _street = !metaverse;
        Arm(pm, draw, floor, pm.Pixel(x, z), y, true);
        _gone = 0;
        _zoomed = false;
        _page = -1;
        _pageFloor = -1;
        _free = true;
        IsOpen = true;
        Hotkeys.MapMode = true;
        // Block(2) here is paired with Release(2) in Close, which runs only for the free cursor.
        InputBlock.Block(2);
        MapCursor.OnSound?.Play();
        var title = pm.Floors[floor].Title.Length > 0 ? pm.Floors[floor].Title : FieldNames.PlaceOf(major, minor, div) ?? "";
        Speech.SayAsync(title.Length > 0 ? "Map cursor, " + title + ". Cursor on you." : "Map cursor. Cursor on you.", true);
        Utils.Log($"[MapScreen] G on the minimap in {major}_{minor} div {div}: sheet {pm.Sheet.Item1}_{pm.Sheet.Item2} floor {floor}, "
            + $"cursor at ({_px:F0}, {_py:F0}), squares of {MathF.Round(_sq * pm.Scale / 100f):F0} m");
        return true;
    }

    private void FreeLeave(Action<string, Vector3> go)
    {
        if (!_free || !Ready()) return;
        // The nearest passable pixel in the square is used when there is one, then the nearest
        // walk point within 200 cm of it. Close runs before the action, so guide or teleport
        // starts with the cursor gone.
        var (px, py) = FloorPoint() ?? (_px, _py);
        var (wx, wz) = WorldAt(px, py);
        if (GroundNear(wx, wz) is not { } at)
        {
            Speech.SayAsync(NoGround(), true);
            return;
        }
        Close();
        go("map cursor", at);
    }

    private bool Unread(bool opening, string title, string why)
    {
        // A failed page turn leaves the cursor open but blind and says so. A failed opening is
        // only logged, and the caller leaves the cursor closed.
        if (!opening)
        {
            _blind = true;
            Speech.SayAsync(title.Length > 0 ? title + ". No cursor on this page." : "No cursor on this page.", true);
        }
        Utils.Log("[MapScreen] " + why);
        return false;
    }

    private bool Ready()
    {
        // Both a drawing and a Mementos state count as something to move on; a blind page refuses
        // with a spoken reason.
        if (!IsOpen || (_draw is null && _mm is null)) return false;
        if (_blind)
        {
            Speech.SayAsync("No cursor on this page.", true);
            return false;
        }
        return true;
    }

    private static (float, float)? Middle(MapDrawing d)
    {
        // Finds the centroid of colour-1 pixels, sampled every fourth pixel both ways: samples at
        // (0, 0) and (8, 0) give (4, 0). The centroid can fall outside any room, so the search
        // then grows squares around it in steps of 2 and returns the centre of the first colour-1
        // pixel found.
        long sx = 0, sy = 0, n = 0;
        for (var y = 0; y < d.Height; y += 4)
            for (var x = 0; x < d.Width; x += 4)
                if (d.At(x, y) == 1) { sx += x; sy += y; n++; }
        if (n == 0) return null;
        var mx = (int)(sx / n);
        var my = (int)(sy / n);
        for (var r = 0; r < Math.Max(d.Width, d.Height); r += 2)
            for (var y = my - r; y <= my + r; y += 2)
                for (var x = mx - r; x <= mx + r; x += 2)
                    if (d.At(x, y) == 1) return (x + 0.5f, y + 0.5f);
        return null;
    }

    private void Close()
    {
        // Safe to call twice: a second call returns at once, which Run's error path relies on.
        if (!IsOpen) return;
        IsOpen = false;
        _openLine = null;
        Hotkeys.MapMode = false;
        InputBlock.TakeKeys(null);
        // Only the free cursor blocked extra input and plays the closing sound.
        if (_free)
        {
            _free = false;
            InputBlock.Release(2);
            MapCursor.OffSound?.Play();
        }
        _walk = null;
        _pm = null;
        _draw = null;
        _ownPm = null;
        _blind = false;
        _mm = null;
        _mPiece = -1;
        _street = _placeless = false;
        _page = -1;
        _pageFloor = -1;
        Utils.Log("[MapScreen] closed");
    }

    private static MapDrawing? Drawing(PalaceMap.Map pm, int floor)
    {
        (int, int, int) key = (pm.Sheet.Item1, pm.Sheet.Item2, floor);
        // Locked because the cache is static.
        lock (_drawings)
        {
            if (_drawings.TryGetValue(key, out var d)) return d;
            var path = Path.Combine(Utils.Config.ExtractedDataRoot, "BASE", "FIELD", "PANEL", "ROADMAP",
                $"RMAP_{pm.Sheet.Item1:D3}_{pm.Sheet.Item2}_{floor}.DDS");
            try
            {
                // A missing file or a decode error stores null, so the same sheet and floor are
                // not tried again while they stay cached.
                d = File.Exists(path) ? MapDrawing.FromDds(File.ReadAllBytes(path)) : null;
            }
            catch (Exception e)
            {
                Utils.LogError($"[MapScreen] {Path.GetFileName(path)}: {e.Message}");
                d = null;
            }
            // When more than six entries are held, the whole cache is emptied before the new one
            // is added.
            if (_drawings.Count > 6) _drawings.Clear();
            return _drawings[key] = d;
        }
    }

    private (float, float) WorldAt(float px, float py) => _pm!.World(px, py);

    private bool Ground(float wx, float wz)
    {
        if (_walk is null) return false;
        // Takes the first open walk point in the floor band at this spot and, as a side effect,
        // moves _y to its height.
        foreach (var p in _walk.OpenPointsAt(wx, wz, _low, _high))
        {
            _y = p.Y;
            return true;
        }
        return false;
    }

    private Vector3? GroundNear(float wx, float wz)
    {
        if (_walk is null) return null;
        // Same ring search as MGround but with a fixed 200 cm reach and the current floor band.
        for (var r = 0f; r <= 200f; r += 50f)
            foreach (var (dx, dz) in new[] { (0f, 0f), (r, 0f), (-r, 0f), (0f, r), (0f, -r), (r, r), (-r, r), (r, -r), (-r, -r) })
                foreach (var p in _walk.OpenPointsAt(wx + dx, wz + dz, _low, _high))
                    return p;
        return null;
    }

    private bool Hidden(float wx, float wz)
    {
        // Street maps have no fog. Otherwise the fog area at the point is looked up once per flag
        // and cached; only an area known as unseen hides the point.
        if (_street || _pm!.AreaAt(wx, _y, wz) is not { } area) return false;
        if (!_fog.TryGetValue(area.Flag, out var seen))
            _fog[area.Flag] = seen = !PalaceMap.Fogged(area.Flag);
        return seen == false;
    }

    /// <summary>
    /// Street maps show everything; other maps ask the Palace map.
    /// </summary>
    private bool Shows(float x, float y, float z) => _street || _pm!.Shows(x, y, z);

    private bool Passable(int px, int py)
    {
        // Colour 0 is never passable. Colour 2 needs ground in the walk map, so on pages without a
        // walk map it is never passable, and fogged points never are.
        var colour = _draw!.At(px, py);
        if (colour == 0) return false;
        var (wx, wz) = WorldAt(px + 0.5f, py + 0.5f);
        if (colour == 2 && !Ground(wx, wz)) return false;
        return !Hidden(wx, wz);
    }

    private void Step(Vector2 key)
    {
        if (!Ready()) return;
        var now = Environment.TickCount64;
        // A key counts as held only if it repeats within 400 ms. The time is stored on every
        // press, blocked or not.
        var held = key == _lastKey && now - _lastStepAt < 400;
        _lastKey = key;
        _lastStepAt = now;
        if (_mm is not null)
        {
            if (_zoomed) MWalk(key, held);
            else MGridStep(key, held);
            return;
        }
        if (!_zoomed)
        {
            GridStep(key, held);
            return;
        }
        var parts = new List<string>();
        // Zoomed steps move about one meter along the drawing. A blocked step first tries an
        // action edge such as a jump, then bumps.
        if (!Move(key, parts, out var door))
        {
            if (TryCross(key, parts))
            {
                Tick();
                Say(parts, held);
                return;
            }
            // Repeats are muted when the same direction is blocked from the same spot, even on
            // separate presses, until a move succeeds and clears _blockedKey.
            var again = _blockedKey == key && Vector2.DistanceSquared(_blockedAt, new Vector2(_px, _py)) < 1f;
            _blockedKey = key;
            _blockedAt = new Vector2(_px, _py);
            if (!again)
            {
                Bump(key);
                if (FogAhead(key)) Speech.SayAsync("Unexplored.", true);
            }
            return;
        }
        _blockedKey = default;
        Tick();
        // "Door." is added when the step crossed a door and no spoken part already names one;
        // "oor" matches both "Door" and "door".
        if (door && !parts.Any(p => p.Contains("oor"))) parts.Insert(0, "Door.");
        Say(parts, held);
    }

    private void GridStep(Vector2 key, bool held)
    {
        // Moves a full square from the current square centre; the rules for refusing are the same
        // as on a Mementos floor.
        var cx = _px + key.X * _sq;
        var cy = _py + key.Y * _sq;
        var sq = ReadSquare(cx, cy);
        if (MapGrid.Empty(sq) || MapGrid.Unexplored(sq))
        {
            var again = held && _blockedKey == key && Vector2.DistanceSquared(_blockedAt, new Vector2(_px, _py)) < 1f;
            _blockedKey = key;
            _blockedAt = new Vector2(_px, _py);
            if (!again)
            {
                Bump(key);
                Speech.SayAsync(MapGrid.Empty(sq) ? "Edge of the map." : "Unexplored.", true);
            }
            return;
        }
        _blockedKey = default;
        _px = cx;
        _py = cy;
        Tick(sq.Parts.Count == 0);
        Say(SquareWords(sq, false), false);
    }

    private MapGrid.Square ReadSquare(float cx, float cy)
    {
        // Span gives the first pixel and pixel count of the square around a centre. The row count
        // is reused for columns because squares are square.
        var (x0, n) = MapGrid.Span(cx, _sq);
        var y0 = MapGrid.Span(cy, _sq).Item1;
        var draw = _draw!;
        return MapGrid.Read(x0, y0, n, Passable, (x, y) => draw.At(x, y) != 0,
            (x, y) =>
            {
                var (wx, wz) = WorldAt(x + 0.5f, y + 0.5f);
                return Hidden(wx, wz);
            },
            (_, _) => false) with { Door = DoorsIn(cx, cy).Any() };
    }

    private IEnumerable<(float, float)> DoorsIn(float cx, float cy)
    {
        // A door belongs to the square whose grid index matches on both axes, measured from the
        // grid origin.
        var kx = MapGrid.SquareOf(cx, _gx, _sq);
        var ky = MapGrid.SquareOf(cy, _gy, _sq);
        foreach (var d in _draw!.DoorMiddles())
        {
            if (MapGrid.SquareOf(d.Item1, _gx, _sq) != kx || MapGrid.SquareOf(d.Item2, _gy, _sq) != ky) continue;
            var (wx, wz) = WorldAt(d.Item1, d.Item2);
            if (!Hidden(wx, wz)) yield return d;
        }
    }

    private List<string> SquareWords(MapGrid.Square sq, bool full)
    {
        if (MapGrid.Unexplored(sq)) return ["Unexplored."];
        var words = new List<string> { MapGrid.Words(sq) };
        // A room is described only off street maps, when the square looks like a room (or, for a
        // full reading, has parts), and when an in-room pixel lies in the square. A short reading
        // skips the room if that pixel is in the room described last.
        if (!_street && (full ? sq.Parts.Count > 0 : MapGrid.RoomLike(sq)) && FloorPoint(true) is { } at)
        {
            var x = (int)MathF.Floor(at.Item1);
            var y = (int)MathF.Floor(at.Item2);
            if ((full || _roomPixels is null || !_roomPixels.Contains(y * _draw!.Width + x))
                && _draw!.RoomAt(x, y, InRoom, RoomMax, out var pixels) is { } room)
            {
                _roomPixels = pixels;
                words.Add(full ? RoomLine(room, pixels, out _) : RoomSize(room));
            }
        }
        // Things within half a square, tested as a square, with equal texts spoken once.
        var things = Things(SquareHalfCm, true);
        words.AddRange(things.Select(t => t.Text).Distinct());
        // A generic "Door." is added only when no door spot was listed and some door middle in the
        // square has no named door within 300 cm.
        if (sq.Door && !things.Any(t => t.Key.StartsWith("door"))
            && DoorsIn(_px, _py).Any(d =>
            {
                var (wx, wz) = WorldAt(d.Item1, d.Item2);
                return DoorNear(wx, wz) is null;
            }))
            words.Add("Door.");
        return words;
    }

    /// <summary>
    /// Half a grid square in world centimetres.
    /// </summary>
    private float SquareHalfCm => _sq * _pm!.Scale / 2f;

    private (float, float)? FloorPoint(bool room = false)
    {
        // Zoomed, the cursor itself is the point. Otherwise the square around it is searched for
        // the nearest passable pixel.
        if (_zoomed) return (_px, _py);
        var r = (int)(_sq / 2f);
        var cx = (int)MathF.Floor(_px);
        var cy = (int)MathF.Floor(_py);
        (float, float)? best = null;
        var bestD = float.MaxValue;
        var bestInRoom = false;
        for (var y = cy - r; y <= cy + r; y++)
            for (var x = cx - r; x <= cx + r; x++)
            {
                if (!Passable(x, y)) continue;
                var inRoom = InRoom(x, y);
                if (room && !inRoom) continue;
                var d = (x + 0.5f - _px) * (x + 0.5f - _px) + (y + 0.5f - _py) * (y + 0.5f - _py);
                // An in-room pixel always beats an out-of-room best; an out-of-room pixel never
                // replaces an in-room best; between equals the nearer wins. With room set, only
                // in-room pixels are considered.
                if (inRoom == bestInRoom ? d >= bestD : !inRoom) continue;
                best = (x + 0.5f, y + 0.5f);
                bestD = d;
                bestInRoom = inRoom;
            }
        return best;
    }

    private void Snap() => (_px, _py) = MapGrid.SnapTo(_px, _py, _gx, _gy, _sq);

    private void Shifted(Vector2 key)
    {
        if (_mm is not null)
        {
            // On a Mementos floor shifted keys move by whole pieces.
            if (Ready()) MovePiece(key);
            return;
        }
        if (_zoomed || _draw is null)
        {
            ThroughDoor(key);
            return;
        }
        var was = (_px, _py);
        // Grid mode starts the door search from an in-room pixel of the square. If nothing moved,
        // the original position is put back; after a move the cursor snaps to its new square.
        if (FloorPoint(true) is { } inside) (_px, _py) = inside;
        var from = (_px, _py);
        ThroughDoor(key);
        // ThroughDoor can end in Glide, and the cursor may have been closed by then.
        if (!IsOpen || _draw is null) return;
        if ((_px, _py) == from)
        {
            (_px, _py) = was;
            return;
        }
        Snap();
    }

    private void Zoom()
    {
        if (!Ready()) return;
        if (_mm is not null)
        {
            MZoom();
            return;
        }
        _blockedKey = default;
        _lastKey = default;
        if (!_zoomed)
        {
            // Zooming in starts on the nearest passable pixel of the square, and things already in
            // reach are marked as heard.
            if (FloorPoint() is { } at) (_px, _py) = at;
            _zoomed = true;
            _near.Clear();
            foreach (var t in Things(NearCm))
                _near[t.Key] = t.At;
            Speech.SayAsync("Zoomed in.", true);
            return;
        }
        _zoomed = false;
        Snap();
        Speech.SayAsync("Zoomed out. " + string.Join(" ", SquareWords(ReadSquare(_px, _py), false)), true);
    }

    private bool InRoom(int px, int py)
    {
        // Rooms are colour-1 pixels that are not fogged.
        if (_draw!.At(px, py) != 1) return false;
        var (wx, wy) = WorldAt(px + 0.5f, py + 0.5f);
        return !Hidden(wx, wy);
    }

    private string RoomLine(MapDrawing.Room room, HashSet<int> pixels, out List<string> inIt)
    {
        var parts = new List<string> { RoomSize(room) };
        // Only doors with a way through to pixels outside the room within 40 pixels are counted,
        // named by compass direction from the room centre.
        var doors = room.Doors
            .Where(d => _draw!.Through(d, InRoom, pixels, 40f).HasValue)
            .Select(d => Compass.Toward(d.X - room.CenterX, d.Y - room.CenterY))
            .ToList();
        if (doors.Count > 0)
            parts.Add(doors.Count == 1 ? "One door: " + doors[0] + "." : $"{doors.Count} doors: {string.Join(", ", doors)}.");
        var pm = _pm!;
        // Marks on this floor are listed when their pixel is one of the room's pixels; inIt hands
        // their names back so callers do not repeat them.
        var marks = (pm.Marks ?? Array.Empty<PalaceMap.Icon>())
            .Where(m => m.Floor == _floor && m.Shown)
            .Where(m =>
            {
                var (x, y) = pm.Pixel(m.X, m.Z);
                return pixels.Contains((int)y * _draw!.Width + (int)x);
            })
            .Select(m => m.Name)
            .Distinct()
            .ToList();
        if (marks.Count > 0) parts.Add("In it: " + string.Join(", ", marks) + ".");
        inIt = marks;
        return string.Join(" ", parts);
    }

    private string RoomSize(MapDrawing.Room room)
    {
        // A room that hit the RoomMax limit has no trusted size. Otherwise the bounding box in
        // pixels times Scale / 100 gives meters.
        if (room.Capped) return "A large area.";
        var metres = _pm!.Scale / 100f;
        return MapGrid.SizeWords((room.MaxX - room.MinX + 1) * metres, (room.MaxY - room.MinY + 1) * metres);
    }

    private void ThroughDoor(Vector2 key)
    {
        if (!Ready()) return;
        // Outside any room the shifted key glides instead.
        var room = _draw!.RoomAt((int)MathF.Floor(_px), (int)MathF.Floor(_py), InRoom, RoomMax, out var pixels);
        if (room is null)
        {
            Glide(key);
            return;
        }
        // Doors are tried nearest first. The direction used is toward the door, or the door's
        // outward direction when the cursor is within 5 pixels (25 squared) of it. A door more
        // than 60 degrees off the key is skipped.
        foreach (var door in room.Doors.OrderBy(d => (d.X - _px) * (d.X - _px) + (d.Y - _py) * (d.Y - _py)))
        {
            var toward = new Vector2(door.X - _px, door.Y - _py);
            if (WalkMap.AngleDeg(toward.LengthSquared() < 25f ? new Vector2(door.OutX, door.OutY) : toward, key) > 60f) continue;
            if (_draw.Through(door, InRoom, pixels, 40f) is not { } beyond) continue;
            var (wx, wz) = WorldAt(door.X, door.Y);
            (_px, _py) = beyond;
            var name = DoorNear(wx, wz);
            var parts = new List<string> { name is not null ? name + "." : "Door." };
            var next = _draw.RoomAt((int)MathF.Floor(_px), (int)MathF.Floor(_py), InRoom, RoomMax, out var nextPixels);
            var inIt = new List<string>();
            if (next is not null && !_street) parts.Add(RoomLine(next, nextPixels, out inIt));
            foreach (var t in Things(NearCm))
            {
                // Door spots are not repeated after the door line, and marks already given by the
                // room line are marked as heard but not spoken.
                if (_near.ContainsKey(t.Key) || t.Key.StartsWith("door")) continue;
                _near[t.Key] = t.At;
                if (!t.Key.StartsWith("mark") || !inIt.Contains(t.Text.TrimEnd('.'))) parts.Add(t.Text);
            }
            Tick();
            Say(parts, false);
            return;
        }
        Glide(key);
    }

    private string? DoorNear(float wx, float wz)
    {
        var places = FieldNavigator.Places;
        // Names come only from the player's own field, where door spots are known: the nearest
        // shown door or exit on this floor within 300 cm.
        if (!_own || places.Major != _major || places.Minor != _minor) return null;
        return places.Spots
            .Where(p => (p.IsDoor || p.IsExit) && p.Y >= _low && p.Y < _high
                && Flat(p.X, p.Z, wx, wz) <= 300f && Shows(p.X, p.Y, p.Z))
            .OrderBy(p => Flat(p.X, p.Z, wx, wz))
            .Select(DoorName)
            .FirstOrDefault();
    }

    private void Glide(Vector2 key)
    {
        if (!IsOpen || _draw is null) return;
        var parts = new List<string>();
        var steps = 0;
        var door = false;
        // Repeats one-meter moves until blocked, until something new is announced or a door is
        // crossed, or until GlideMax. For example, a wall after twelve moves gives "12 meters,
        // then a wall."
        for (; steps < GlideMax; steps++)
        {
            if (!Move(key, parts, out door))
            {
                // A block on the first move may still cross an action edge, which counts as one
                // step.
                if (steps == 0 && TryCross(key, parts)) steps = 1;
                break;
            }
            if (parts.Count > 0 || door)
            {
                // The move that found something is counted before leaving the loop.
                steps++;
                break;
            }
        }
        if (steps == 0)
        {
            Bump(key);
            Speech.SayAsync(FogAhead(key) ? "Unexplored." : "No way " + Compass.Toward(key.X, key.Y) + ".", true);
            return;
        }
        Tick();
        if (door && !parts.Any(p => p.Contains("oor"))) parts.Insert(0, "Door.");
        if (parts.Count == 0)
            parts.Add(steps >= GlideMax ? $"{steps} meters." : $"{steps} meters, then a wall.");
        Say(parts, false);
    }

    private bool Move(Vector2 key, List<string> parts, out bool door)
    {
        // Step length in pixels: with Scale 20 cm per pixel, 100 / 20 = 5 pixels.
        var step = StepCm / _pm!.Scale;
        var walk = MapDrawing.Walk(_px, _py, key.X, key.Y, step, Passable, _draw!);
        // Moving under 40 % of a step counts as sliding along a wall, so the two diagonals either
        // side of the key are tried and one is kept if it gets more than one pixel further.
        if (walk.Moved < step * 0.4f)
        {
            var side = new Vector2(-key.Y, key.X);
            foreach (var s in new[] { side, -side })
            {
                var dir = Vector2.Normalize(key + s);
                var slant = MapDrawing.Walk(_px, _py, dir.X, dir.Y, step, Passable, _draw!);
                if (slant.Moved > walk.Moved + 1f) walk = slant;
            }
        }
        door = walk.Door;
        // Under 1.5 pixels counts as blocked, and the cursor is left where it was.
        if (walk.Moved < 1.5f) return false;
        _px = walk.X;
        _py = walk.Y;
        parts.AddRange(Arrive());
        return true;
    }

    private bool FogAhead(Vector2 key)
    {
        var step = StepCm / _pm!.Scale;
        // Tests for fog one step ahead, to explain a bump.
        var (wx, wz) = WorldAt(_px + key.X * step, _py + key.Y * step);
        return Hidden(wx, wz);
    }

    private bool TryCross(Vector2 key, List<string> parts)
    {
        var edges = FieldNavigator.ActionEdges;
        // Action edges are used only for the field they were built for.
        if (edges.Major != _major || edges.Minor != _minor) return false;
        var (wx, wz) = WorldAt(_px, _py);
        RoutePlanner.Edge? best = null;
        var bestD = CrossReachCm;
        foreach (var e in edges.Edges)
        {
            // Both ends must lie in this floor's band. The start must be within CrossReachCm, and
            // an edge longer than 20 cm (400 squared) must point within 75 degrees of the key; the
            // nearest such edge wins.
            if (e.From.Y < _low || e.From.Y >= _high || e.To.Y < _low || e.To.Y >= _high) continue;
            var d = MathF.Sqrt((e.From.X - wx) * (e.From.X - wx) + (e.From.Z - wz) * (e.From.Z - wz));
            if (d > bestD) continue;
            var along = new Vector2(e.To.X - e.From.X, e.To.Z - e.From.Z);
            if (along.LengthSquared() > 400f && WalkMap.AngleDeg(along, key) > 75f) continue;
            best = e;
            bestD = d;
        }
        if (best is null) return false;
        (_px, _py) = _pm!.Pixel(best.To.X, best.To.Z);
        _y = best.To.Y;
        // The landing point is recorded in _near under its own key.
        _near[$"cross {best.To.X:F0},{best.To.Z:F0}"] = new Vector2(best.To.X, best.To.Z);
        parts.Add(best.Name + ".");
        parts.AddRange(Arrive());
        return true;
    }

    private void Home()
    {
        if (!Ready()) return;
        if (_mm is not null)
        {
            // The cursor goes to Joker's piece and position. Zoomed it lands exactly there,
            // unzoomed on the square holding it.
            var piece = JokerPiece(out var at);
            if (piece >= 0) _mPiece = piece;
            if (at == default) return;
            if (_zoomed)
            {
                _mWalk = at;
                _mAt = new Vector2(at.X, at.Z);
                _mMoved = false;
            }
            else _mAt = MSnap(new Vector2(at.X, at.Z));
            _near.Clear();
            Tick();
            Speech.SayAsync(_zoomed ? "On you." : "On you. " + string.Join(" ", MSquareWords(MSquare(_mAt), false)), true);
            return;
        }
        if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z)) return;
        // Only on the player's own map and when the player stands on the floor shown; otherwise
        // the player is told where they are.
        if (!_own || _pm!.FloorOf(y) != _floor)
        {
            Speech.SayAsync(OffPage(y), true);
            return;
        }
        (_px, _py) = _pm.Pixel(x, z);
        _y = y;
        _near.Clear();
        foreach (var t in Things(NearCm))
            _near[t.Key] = t.At;
        Tick();
        if (_zoomed)
        {
            Speech.SayAsync("On you.", true);
            return;
        }
        Snap();
        var words = SquareWords(ReadSquare(_px, _py), false);
        // "You." is removed because the line already begins "On you."
        words.Remove("You.");
        Speech.SayAsync("On you. " + string.Join(" ", words), true);
    }

    private string OffPage(float y)
    {
        // Street maps without placement cannot tell where the player is.
        if (_placeless) return "Your place on this map is not known.";
        var pm = _ownPm;
        // Names the floor the player stands on from the own-field map, if it has a title.
        var title = pm is not null && pm.Floors.Length != 0 ? pm.Floors[pm.FloorOf(y)].Title : "";
        return title.Length > 0 ? "You are on " + title + "." : "You are not on this page.";
    }

    private void Where()
    {
        if (!Ready()) return;
        if (_mm is not null)
        {
            JokerPiece(out var at);
            if (at == default) return;
            Speech.SayAsync(MWhere(new Vector2(at.X, at.Z)), true);
            return;
        }
        if (!Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z)) return;
        if (!_own)
        {
            Speech.SayAsync(OffPage(y), true);
            return;
        }
        // Walking distance from the player to the nearest ground under the cursor, raised to the
        // straight flat distance when shorter. A null path stays null, since the lifted comparison
        // is false. Without ground, the height difference is the floor count times 400.
        var (px, py) = FloorPoint() ?? (_px, _py);
        var (wx, wz) = WorldAt(px, py);
        var ground = GroundNear(wx, wz);
        var path = ground is { } g ? _walk!.PathLength(new Vector3(x, y, z), g, null) : null;
        var flat = MathF.Sqrt((wx - x) * (wx - x) + (wz - z) * (wz - z));
        if (path < flat) path = flat;
        var rise = ground is { } h ? h.Y - y : (_floor - _pm!.FloorOf(y)) * 400f;
        Speech.SayAsync(CursorWords.Where(wx - x, wz - z, rise, path), true);
    }

    private void Here()
    {
        if (!Ready()) return;
        if (_mm is not null)
        {
            // MSquareWords filters by _mAt, so it is briefly set to the square centre and restored
            // after.
            var square = _zoomed ? MSnap(_mAt) : _mAt;
            var keep = _mAt;
            var parts = new List<string>();
            _mAt = square;
            parts.AddRange(MSquareWords(MSquare(square), true));
            _mAt = keep;
            parts.Add("Piece: " + MementosFloor.PieceLine(_walk, _mm, _mPiece, false));
            Speech.SayAsync(string.Join(" ", parts), true);
            return;
        }
        if (!_zoomed)
        {
            var sq = ReadSquare(_px, _py);
            var words = SquareWords(sq, true);
            // Put after the square's first words.
            if (sq.Hidden > 0 && !MapGrid.Unexplored(sq)) words.Insert(1, "Partly unexplored.");
            Speech.SayAsync(string.Join(" ", words), true);
            return;
        }
        var (wx, wz) = WorldAt(_px, _py);
        var things = Things(NearCm);
        var lines = things.Select(t => t.Text).Distinct().ToList();
        if (!_street && _draw!.RoomAt((int)MathF.Floor(_px), (int)MathF.Floor(_py), InRoom, RoomMax, out var pixels) is { } room)
        {
            var line = RoomLine(room, pixels, out var inIt);
            // Drops mark names the room line already gives, then puts the room line first and
            // "Unexplored." before everything when the cursor is in fog.
            lines.RemoveAll(t => inIt.Contains(t.TrimEnd('.')) && things.Any(th => th.Text == t && th.Key.StartsWith("mark")));
            lines.Insert(0, line);
        }
        if (Hidden(wx, wz)) lines.Insert(0, "Unexplored.");
        Speech.SayAsync(lines.Count > 0 ? string.Join(" ", lines) : "Nothing here.", true);
    }

    private void Bookmark()
    {
        if (!Ready()) return;
        if (_mm is not null)
        {
            MBookmark();
            return;
        }
        if (_placeless)
        {
            Speech.SayAsync(OffPage(0f), true);
            return;
        }
        var (cx, cz) = WorldAt(_px, _py);
        var half = _zoomed ? 0f : SquareHalfCm;
        // Only the first bookmark for this field is checked. If it lies on this floor and under
        // the cursor (inside the square, or within BookmarkCm zoomed), the key removes it.
        var old = CustomBookmarks.For(_major, _minor, _div).FirstOrDefault();
        if (old is not null && old.Y >= _low && old.Y < _high
            && (_zoomed ? Flat(old.X, old.Z, cx, cz) <= BookmarkCm
                : MathF.Abs(old.X - cx) <= half && MathF.Abs(old.Z - cz) <= half))
        {
            CustomBookmarks.Clear();
            Speech.SayAsync("Bookmark removed.", true);
            return;
        }
        // New bookmarks need the player's own map, because ground is taken from its walk map.
        if (!_own)
        {
            Speech.SayAsync("Bookmarks go on the map of the area you are in.", true);
            return;
        }
        var (px, py) = FloorPoint() ?? (_px, _py);
        var (wx, wz) = WorldAt(px, py);
        if (GroundNear(wx, wz) is not { } at)
        {
            Speech.SayAsync(NoGround(), true);
            return;
        }
        // The label names the nearest thing within 400 cm, other than the player or a bookmark;
        // when none is found, the default Thing has null Text and no name is given.
        var by = Things(400f)
            .Where(t => t.Key != "you" && !t.Key.StartsWith("bookmark"))
            .OrderBy(t => Flat(t.At.X, t.At.Y, wx, wz))
            .FirstOrDefault();
        // A warning is added when the walk map finds no path from the player to the spot.
        var unreachable = Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var x, out var y, out var z)
            && !_walk!.PathLength(new Vector3(x, y, z), at, null).HasValue;
        SetBookmark(at, !string.IsNullOrEmpty(by.Text) ? by.Text.TrimEnd('.') : null,
            unreachable ? "No walking route there from you." : null);
    }

    private string NoGround()
    {
        var place = FieldNames.PlaceOf(_ownMajor, _ownMinor, _ownDiv);
        return string.IsNullOrEmpty(place) ? "No ground of the area you are in here." : "No ground of " + place + " here.";
    }

    private void MBookmark()
    {
        var half = _zoomed ? 0f : _mSq / 2f;
        var old = CustomBookmarks.For(_major, _minor, _div).FirstOrDefault();
        // Same remove-or-set rule as on drawn maps, using the Mementos square or BookmarkCm
        // zoomed.
        if (old is not null
            && (_zoomed ? Vector2.Distance(new Vector2(old.X, old.Z), _mAt) <= BookmarkCm
                : MathF.Abs(old.X - _mAt.X) <= half && MathF.Abs(old.Z - _mAt.Y) <= half))
        {
            CustomBookmarks.Clear();
            Speech.SayAsync("Bookmark removed.", true);
            return;
        }
        // Zoomed, the bookmark goes on the cursor's track point; otherwise on the first open point
        // of the square.
        var ground = _zoomed ? _mWalk : MGround();
        if (ground is not { } at || at == default)
        {
            Speech.SayAsync("No track in this square.", true);
            return;
        }
        var flat = new Vector2(at.X, at.Z);
        var by = MThings()
            .Where(t => t.Key is not ("you" or "bookmark") && Vector2.Distance(t.At, flat) <= 400f)
            .OrderBy(t => Vector2.Distance(t.At, flat))
            .FirstOrDefault();
        SetBookmark(at, !string.IsNullOrEmpty(by.Text) ? by.Text : null, null);
    }

    private void SetBookmark(Vector3 at, string? by, string? note)
    {
        var label = by is not null ? "Bookmark, by " + by : "Bookmark";
        CustomBookmarks.Set(new CustomBookmarks.Mark(_major, _minor, _div, at.X, at.Y, at.Z, label));
        // The new bookmark is marked as heard so the next step does not announce it.
        _near["bookmark"] = new Vector2(at.X, at.Z);
        var said = by is not null ? "Bookmark set, by " + by + "." : "Bookmark set.";
        Speech.SayAsync(note is not null ? said + " " + note : said, true);
    }

    private List<string> Arrive()
    {
        var (wx, wz) = WorldAt(_px, _py);
        // Forgets things that are now beyond AwayCm, then announces each thing within NearCm not
        // yet heard.
        foreach (var gone in _near.Where(kv => Flat(kv.Value.X, kv.Value.Y, wx, wz) > AwayCm).Select(kv => kv.Key).ToList())
            _near.Remove(gone);
        var parts = new List<string>();
        foreach (var t in Things(NearCm))
        {
            if (_near.ContainsKey(t.Key)) continue;
            _near[t.Key] = t.At;
            parts.Add(t.Text);
        }
        Utils.LogDebug($"[MapScreen] ({_px:F0}, {_py:F0}) = ({wx:F0}, {_y:F0}, {wz:F0}): {string.Join(" ", parts)}");
        return parts;
    }

    private List<Thing> Things(float reach = NearCm, bool square = false)
    {
        var things = new List<Thing>();
        if (_pm is null) return things;
        var (wx, wz) = WorldAt(_px, _py);
        // A square test when square is set, otherwise a flat circle of the given reach.
        bool Near(float x, float z) =>
            square ? MathF.Abs(x - wx) <= reach && MathF.Abs(z - wz) <= reach : Flat(x, z, wx, wz) <= reach;
        bool OnFloor(float y) => y >= _low && y < _high;
        if (_own && Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out var px, out var py, out var pz)
            && OnFloor(py) && Near(px, pz))
            things.Add(new Thing("you", "You.", new Vector2(px, pz)));
        var places = FieldNavigator.Places;
        var stairs = CorridorGuide.Stairs;
        // Map marks on this floor that are shown and not already covered by a door or stair spot.
        foreach (var m in _pm.Marks ?? Array.Empty<PalaceMap.Icon>())
            if (m.Floor == _floor && Near(m.X, m.Z) && m.Shown && Shows(m.X, _y, m.Z) && !SaidOtherwise(m, places, stairs))
                things.Add(new Thing($"mark {m.Type} {m.X:F0},{m.Z:F0}", m.Name + ".", new Vector2(m.X, m.Z)));
        // On a placeless map only marks are listed, since door, stair and bookmark positions come
        // from the world.
        if (_placeless) return things;
        if (places.Major == _major && places.Minor == _minor)
            foreach (var p in places.Spots)
                if ((p.IsDoor || p.IsExit) && OnFloor(p.Y) && Near(p.X, p.Z) && Shows(p.X, p.Y, p.Z))
                    things.Add(new Thing($"door {p.X:F0},{p.Z:F0}", DoorName(p) + ".", new Vector2(p.X, p.Z)));
        if (stairs.Major == _major && stairs.Minor == _minor)
            for (var i = 0; i < stairs.Spots.Length; i++)
            {
                var s = stairs.Spots[i];
                if (OnFloor(s.Y) && Near(s.X, s.Z) && Shows(s.X, s.Y, s.Z))
                    things.Add(new Thing($"stairs {s.X:F0},{s.Z:F0}", stairs.Up[i] ? "Stairs up." : "Stairs down.", new Vector2(s.X, s.Z)));
            }
        foreach (var b in CustomBookmarks.For(_major, _minor, _div))
            if (OnFloor(b.Y) && Near(b.X, b.Z))
                things.Add(new Thing("bookmark", "Bookmark.", new Vector2(b.X, b.Z)));
        return things;
    }

    private bool SaidOtherwise(PalaceMap.Icon m, FieldNavigator.PlaceSet places, CorridorGuide.StairSet stairs)
    {
        // Mark types 10, 11, 24 and 25 are left out when a door or exit spot on this floor is
        // within 400 cm; types 29 and 30 when a stair spot is. Others are kept.
        if (m.Type is 10 or 11 or 24 or 25)
            return places.Major == _major && places.Minor == _minor
                && places.Spots.Any(p => (p.IsDoor || p.IsExit) && p.Y >= _low && p.Y < _high && Flat(p.X, p.Z, m.X, m.Z) <= 400f);
        return m.Type is 29 or 30 && stairs.Major == _major && stairs.Minor == _minor
            && stairs.Spots.Any(p => p.Y >= _low && p.Y < _high && Flat(p.X, p.Z, m.X, m.Z) <= 400f);
    }

    private string DoorName(FieldNavigator.Place p)
    {
        var name = p.Name.Length > 0 ? p.Name : "Door";
        // A known state goes in front with the name's first letter lowered: "Door" becomes "Open
        // door" or "Locked door". An empty name becomes "Door".
        var state = DoorStates.Of(_major, _minor, p.X, p.Z) switch
        {
            DoorStates.State.Passed => "Open ",
            DoorStates.State.Locked => "Locked ",
            _ => "",
        };
        return state == "" ? name : state + char.ToLowerInvariant(name[0]) + name[1..];
    }

    private static float Flat(float ax, float az, float bx, float bz) =>
        MathF.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    private static void Say(List<string> parts, bool held)
    {
        if (parts.Count == 0) return;
        // Held keys go through SayEventAsync; other presses interrupt through SayAsync.
        if (held) Speech.SayEventAsync(string.Join(" ", parts));
        else Speech.SayAsync(string.Join(" ", parts), true);
    }

    private void Tick(bool wall = false)
    {
        // Silent when the cursor sound setting is zero or the player's position cannot be read.
        if (SoundSettings.Gain(ModSound.MapCursor) <= 0f) return;
        float x, z;
        if (_mm is not null
            ? !Field.TryGetDungeonPosition(out x, out _, out z)
            : !Field.TryGetPlayerPosition(FieldNavigator.PlayerHandle, out x, out _, out z)) return;
        var (cx, cz) = _mm is not null ? (_mAt.X, _mAt.Y) : WorldAt(_px, _py);
        var dx = cx - x;
        var dz = cz - z;
        var dist = MathF.Sqrt(dx * dx + dz * dz);
        // Direction is from the player to the cursor, with north at 0 degrees and east at 90. It
        // is centred when the cursor is within 50 cm or the page is not the player's own. Loudness
        // falls as 1 / (1 + d / 700), never below 0.12: at 700 cm it is 0.5, so 0.25 times the
        // setting.
        var az = dist < 50f || !_own ? 0f : MathF.Atan2(dx, -dz) * 180f / MathF.PI;
        var gain = 0.5f * SoundSettings.Gain(ModSound.MapCursor) * MathF.Max(0.12f, 1f / (1f + dist / 700f));
        Play(wall ? _wall : _tick, gain, az, 0f, 1f);
    }

    private void Bump(Vector2 key)
    {
        if (SoundSettings.Gain(ModSound.Bump) <= 0f) return;
        // Placed in the key's direction: north 0 degrees, east 90.
        Play(_bump, 0.6f * SoundSettings.Gain(ModSound.Bump), MathF.Atan2(key.X, -key.Y) * 180f / MathF.PI, 0f, 1f);
    }

    private void Play(BeaconVoice v, float gain, float az, float el, float rate)
    {
        v.Place(gain, az, el, rate);
        v.GapFrames = NoRepeat;
        v.Playing = true;
        v.Restart(0);
        // End time is the clip length in ms, divided by the rate, plus 150 ms. A clip of a tenth
        // of SampleRate frames at rate 1 ends after 250 ms. Watch then stops the voices.
        _soundEnds = Environment.TickCount64 + (long)(v.Frames * 1000L / NavAudio.Format.SampleRate / rate) + 150;
        NavAudio.SetWant(this, true);
    }
}
