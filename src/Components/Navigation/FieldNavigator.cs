/*
 * Keeps the field-navigation entry lists and registers their field hotkeys, reads where the player
 * stands, says "where am I" aloud, and turns or locks the camera. Each key handler posts a job to
 * Flow, which runs it with an IFlowCaller, and says "Busy." when the post is refused. Each builtin
 * call on that caller is followed by Flow.Settle before its result is used. Static state is shared
 * across those jobs: the cached player handle, the selected category and the time of the last
 * north press. Location comes from native reads first and falls back to the flow builtins.
 */
using System.Numerics;
using p5r.accessibility.Input;
using p5r.accessibility.Native;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    // Doors that share one spot are seen as one; each is listed twice, at either threshold
    private const float MergeRadius = 200f;
    // Talked to only when you face them within this, while walking up
    private const float TalkNearCm = 300f;
    private const float PairNearCm = 400f;
    private static (int Major, int Minor) _loadedEvent;
    // Two north-presses within this much apart say "camera locked"; the first stays "camera north"
    private static long _northPressedAt;
    private const long DoublePressMs = 500;
    private static System.Threading.Thread? _scanPump;
    private const int AsksPerStep = 5;
    private static int _askAgain;
    private const int ReachNamed = 3;
    private const int LeverPromptKind = 4;                            // the game's own grapple-lever line
    private const long LeverHoldMs = 1500;
    private static HashSet<string>? _reachBefore;
    private static int _reachPosted;
    private static int _reachCheck;
    private static (int X, int Y, int Z)? _wherePending;
    private static long _wherePendingAt;
    private const long WherePendingMs = 5000;
    private const float StopNearCm = 150f;
    private const float StopLevelCm = 300f;
    // Past the body's own radius: this is the line between passing through and pushing into a wall
    private const float AvoidMarginCm = 60f;
    private static List<(int Major, int Minor, int Div, int Seg, int Sub, Vector3 P)>? _chasePoints;
    internal const string ListenName = "Listen";
    private static long _livePromptsAt;
    private const long LivePromptsEveryMs = 500;
    private const float LiveDoorMovedCm = 100f;              // list entries budge that far as they open
    private const string SlideLaserName = "Slide laser";
    private const string JumpLaserName = "Jump laser";
    private const string LaserWallName = "Laser wall";
    private const string CameraName = "Camera";
    private const float WallSpotCm = 150f;
    private const string StairsUpName = "Stairs up";
    private const string StairsDownName = "Stairs down";
    private const int JoseName = 291;
    private const float JoseFront = 450f;
    private const float EdgeNudge = 150f;
    private const float MarkMerge = 800f;
    private const string ObjectiveMark = "Objective";
    private const float StoryAtObjectiveCm = 800f;
    private const float MarkReachCm = 600f;
    private const float HideReach = 60f;
    private const float HideNearCm = 1500f;
    private const float WayOutReachCm = 600f;
    private const float WayOutListedCm = 1000f;
    private static (int Major, int Minor) _beamWallsOf;
    private static long _barredAt;
    private const long BarredEveryMs = 200;
    private const int GrappleAction = 64;
    private const int PullLeverAction = 15;
    private const string RightLeverWord = ", glowing blue";
    private const float GrappleUpCm = 200f;
    private const float GrappleDownCm = 2000f;
    private const float GrappleNearCm = 60f;
    private const float TwinFloorCm = 150f;                  // floors the same height are one level, not two
    private static WalkMap? _noBodyMap;
    private static (int Major, int Minor, int Div, WalkMap Map, int Radius) _throughKey;
    private const float ActionReach = 100f;
    private const int SafeRoomMark = 4;
    private const float SealedCm = 300f;
    private const string SealedMark = "Sealed Door";
    private const float HeightStep = 150f;
    internal const string TeleportKey = "teleport_key";
    private const string TestNoFogKey = "test_no_fog";
    private const float ApproachCm = 80f;
    private const float HereCm = 150f;
    private const float ZoneSameCm = 10f;
    private const float DoorZoneCm = 350f;
    private const float ZoneHeightCm = 200f;
    private const float DoorRingCm = 150f;
    private const float NearDoorCm = 600f;
    private const float DoorSameCm = 100f;
    private const float UnknownHereCm = 50f;
    private const int BeamPromptKind = 4;
    private const int MaxWalksOn = 3;
    private const string UnexploredName = "Unexplored area";
    private static int _walkWaiting;                         // 1 while the walk thread waits for movement to begin
    private const long WalkWaitMaxMs = 10_000;
    private const long WalkSettleMs = 100;
    private const string VelvetRoomName = "Velvet Room";
    private const string GetOutOfTheCar = "Get Out of the Car";
    private const string DistortedPainting = "Distorted Painting";
    private const string VaultWall = "Vault Wall";
    private static (int Major, int Minor)? _whereGoal;
    private static int _whereGoals;
    private static int _whereLoads;
    private static (float X, float Y, float Z) _whereAt;
    private const float WhereReachedCm = 300f;
    private const float WhereFloorCm = 200f;
    private const float WhereEndCm = 150f;
    private static Native.Field.HeldMove _whereMoved;
    private static Vector3 _wherePressed;
    private const float TurnedBackCm = 150f;
    private const float BarWidthCm = 500f;
    private const float DoorSideCm = 250f;
    private const float RoomThingCm = 100f;
    private static List<PalaceGraph.Door>? _palaceDoors;
    private static (int Major, int Minor)? _palaceGoal;
    private static int _palaceLoads;
    private const int SafeRoomMinorOf = 51;
    private const float SameLinkCm = 100f;
    private const float SpotOnGroundCm = 40f;
    private static WalkMap? _doorsFoundOn;
    private static int _doorsFoundLoads;

    /// <summary>
    /// Picks the category order for where the player is. Outside the metaverse it is the overworld
    /// order. Inside, it is the Mementos order when the current field is a generated Mementos
    /// floor, and the metaverse order otherwise. InMementos reads the native field on every call.
    /// </summary>
    private static Cat[] Order(bool metaverse) =>
        !metaverse ? OverworldOrder : InMementos() ? MementosOrder : MetaverseOrder;

    /// <summary>
    /// Palace counts as part of the metaverse order even when that array doesn't list it.
    /// </summary>
    private static bool Holds(Cat[] order, Cat cat) =>
        order.Contains(cat) || (cat == Cat.Palace && order == MetaverseOrder);

    private static bool InMementos() =>
        Native.Field.TryGetCurrent(out var maj, out var min, out _) && MementosFloor.IsGenerated(maj, min);

    /// <summary>
    /// Gives the spoken names for four categories; every other category is read as its enum
    /// identifier.
    /// </summary>
    private static string CategoryName(Cat c) => c switch
    {
        Cat.Npcs => "N P Cs",
        Cat.Marks => "Bookmarks",
        Cat.Hiding => "Hiding spots",
        Cat.Room => "This room",
        _ => c.ToString()
    };

    /// <summary>
    /// Moving between overworld and metaverse can leave the stored category outside the new order.
    /// When that happens, Npcs, Marks and Room fall back to the order's first category, and any
    /// other category becomes Hiding. The choice is written back to _category, so it persists.
    /// </summary>
    private static Cat Current(bool metaverse)
    {
        if (!Holds(Order(metaverse), _category))
            _category = _category is Cat.Npcs or Cat.Marks or Cat.Room ? Order(metaverse)[0] : Cat.Hiding;
        return _category;
    }

    // A door list is two entries per doorway, one per threshold: the name alone can't tell
    // the two sides of one door apart from where they stand, and where they stand is
    // where they get crossed from. Only the Doors category repeats a name.
    private static string KeyOf(Entry e) => e.ShadowSlot >= 0 ? $"shadow#{e.ShadowSlot}" : e.Runner ? $"runner#{e.NpcId}#{e.WalkInHit}" :
        e.Name + "@" + e.Spots[0].X.ToString("F0") + "," + e.Spots[0].Z.ToString("F0") +
        (e.Pair is { } q ? ">" + q.X.ToString("F0") + "," + q.Z.ToString("F0") : "");

    internal static int PlayerHandle
    {
        get
        {
            // A handle that no longer has a position is stale: look the player up again.
            var h = Volatile.Read(ref _pcHandle);
            // A negative handle is returned as it is, without a lookup. A handle whose position
            // still reads is treated as current.
            if (h < 0 || Native.Field.TryGetPlayerPosition(h, out _, out _, out _)) return h;
            if (Native.Field.TryGetPlayerHandle(out var now) && now != h)
            {
                // The swap happens only if _pcHandle still holds h, so a handle another thread
                // stored meanwhile is not overwritten. The new handle is returned either way.
                Interlocked.CompareExchange(ref _pcHandle, now, h);
                return now;
            }
            // When the fresh lookup fails or gives back the same handle, the old value is returned
            // unchanged.
            return h;
        }
    }

    internal static bool Guiding => _guide.Active;
    /// <summary>
    /// True while either the walker or the drive is running.
    /// </summary>
    internal static bool AutoWalking => _walker.Active || _drive.Active;
    /// Rebuilds the list quietly in the background while the player is free to move.
    internal static void RequestRefresh()
    {
        // Movement is checked here and again inside the job, because the player can lose control
        // between posting and running. The locate is quiet, so a background refresh never speaks.
        if (!Native.Field.JokerCanMove()) return;
        Flow.TryPostIfIdle(f =>
        {
            if (Native.Field.JokerCanMove() && TryLocateByBuiltins(f, out var here, quiet: true))
                Rebuild(f, here);
        });
    }
    internal FieldNavigator()
    {
        // Where am I and what's around me: the one key for a player who doesn't want the lists.
        Hotkeys.Register("where am I", 0xBC /* OEM comma */, () =>
        {
            // Unlike the list keys, this key still answers while dialogue is on screen, even when
            // Joker can't move.
            if (!Native.Field.JokerCanMove() && !DialogueReader.DialogueOnScreen) return;
            if (Hotkeys.ShiftHeld && PhanSitePoll.OnScreen) return;              // the menu says where the world is
            if (!Flow.TryPost(WhereAmI)) Speech.SayAsync("Busy.");
        }, null, false, Hotkeys.KeyMode.Field, false, null);
        // The bracket keys are bound twice and told apart by the shift flag: plain presses step
        // one entry, shifted presses jump to the first or last.
        ListKey("previous entry", 0xDB /* OEM [ */, f => Step(f, -1), shift: false, ctrl: false);
        ListKey("next entry", 0xDD /* OEM ] */, f => Step(f, +1), shift: false, ctrl: false);
        ListKey("first entry", 0xDB, f => Step(f, -1, jump: true), shift: true, ctrl: false);
        ListKey("last entry", 0xDD, f => Step(f, +1, jump: true), shift: true, ctrl: false);
        ListKey("previous entry (Page Up)", 0x21, f => Step(f, -1));
        ListKey("next entry (Page Down)", 0x22, f => Step(f, +1));
        ListKey("previous category", 0xBD, f => Category(f, -1));
        ListKey("next category", 0xBB, f => Category(f, +1));
        ListKey("previous category (Home)", 0x24, f => Category(f, -1));
        ListKey("next category (End)", 0x23, f => Category(f, +1));
        Bind("read selected entry", 0xDC, ReadEntry); // OEM \
        // This key goes through WhenFree and Post instead of TryPost, so it has no "Busy." reply
        // here. It shares Backspace with teleport, which is bound with shift.
        Hotkeys.Register("auto-walk to entry", 0x08 /* Backspace */,
            () => WhenFree(() => Post(WalkToEntry)), false,
            mode: Hotkeys.KeyMode.Field);
        Bind("teleport to entry", 0x08, GoToEntry, shift: true);   // Shift+Backspace, as before
        Bind("guide to entry", 0x50 /* P */, GuideToEntry, ctrl: false);
        ListKey("where next", 0x55 /* U */, WhereNext);
        Hotkeys.Register("camera north", 0x49 /* I */, () =>
        {
            if (!Native.Field.JokerCanMove()) return;
            var now = Environment.TickCount64;
            // Example: a press at t=1000 stores 1000 and reports the heading. A press at 1300 is
            // 300 ms later, within 500, so it locks and stores 0. A press at 1600 is then far past
            // 0, so it reports again and starts a new pair.
            var lockIt = now - _northPressedAt <= DoublePressMs;
            _northPressedAt = lockIt ? 0 : now;       // a third press starts a new pair
            if (!Flow.TryPost(f => TurnCamera(f, 0,
                    lockIt ? CameraLock.Lock : CameraLock.Report)))
                Speech.SayAsync("Busy.");
        }, true, false, Hotkeys.KeyMode.Field, false, null);
        CameraKey("camera left", 0x4A /* J */, f => TurnCamera(f, -1, CameraLock.Lock));
        CameraKey("camera right", 0x4C /* L */, f => TurnCamera(f, +1, CameraLock.Lock));
        CameraKey("camera free", 0x4B /* K */, ReleaseCamera);
    }

    /// <summary>
    /// CameraKey and ListKey ignore the key unless Joker can move; Bind posts without that check.
    /// All three say "Busy." when Flow refuses the job.
    /// </summary>
    private static void CameraKey(string name, int vk, Action<IFlowCaller> job) =>
        Hotkeys.Register(name, vk, () =>
        {
            if (!Native.Field.JokerCanMove()) return;
            if (!Flow.TryPost(job)) Speech.SayAsync("Busy.");
        }, true, false, Hotkeys.KeyMode.Field, false, null);
    private static void Bind(string name, int vk, Action<IFlowCaller> job, bool? shift = null, bool? ctrl = null) =>
        Hotkeys.Register(name, vk, () => { if (!Flow.TryPost(job)) Speech.SayAsync("Busy."); },
            shift, false, Hotkeys.KeyMode.Field, false, ctrl);
    private static void ListKey(string name, int vk, Action<IFlowCaller> job, bool? shift = null, bool? ctrl = null) =>
        Hotkeys.Register(name, vk,
            () => { if (Native.Field.JokerCanMove() && !Flow.TryPost(job)) Speech.SayAsync("Busy."); },
            shift, false, Hotkeys.KeyMode.Field, false, ctrl);

    /// <summary>The player's position, read straight from the model manager. The framework command
    /// builtins only work while a field instruction is running — the hotkeys are neither.</summary>
    private static bool TryLocate(IFlowCaller f, out Here here)
    {
        // The native model-manager reads need no running flow instruction; the builtins are the
        // fallback when the field or position can't be read natively.
        var h = PlayerHandle;
        if (Native.Field.TryGetCurrent(out var maj, out var min, out var div) &&
            Native.Field.TryGetPlayerPosition(h, out var x, out var y, out var z))
        {
            here = new Here(maj, min, div, h, x, y, z);
            return true;
        }
        return TryLocateByBuiltins(f, out here);
    }
    /// <summary>
    /// Each builtin result is settled before it is used. The method stops early when there is no
    /// field or no player, and says why unless quiet is set. On success it stores the builtin's
    /// player handle directly into _pcHandle.
    /// </summary>
    private static bool TryLocateByBuiltins(IFlowCaller f, out Here here, bool quiet = false)
    {
        here = default;
        var maj = f.FLD_GET_MAJOR();
        Flow.Settle();
        if (maj < 0) { if (!quiet) Speech.SayAsync("Not in a field."); return false; }
        var min  = f.FLD_GET_MINOR();
        Flow.Settle();
        var div = f.FLD_GET_DIV_INDEX();
        Flow.Settle();
        var pc   = f.FLD_PC_GET_RESHND(0);
        Flow.Settle();
        if (pc < 0) { if (!quiet) Speech.SayAsync("Player not found."); return false; }
        var x = f.FLD_MODEL_GET_X_TRANSLATE(pc);
        Flow.Settle();
        var y = f.FLD_MODEL_GET_Y_TRANSLATE(pc);
        Flow.Settle();
        var z = f.FLD_MODEL_GET_Z_TRANSLATE(pc);
        Flow.Settle();
        _pcHandle = pc;
        here = new Here(maj, min, div, pc, x, y, z);
        return true;
    }

    private static void WhereAmI(IFlowCaller f)
    {
        // Uses the builtins directly, not TryLocate, so this runs only inside a posted flow job.
        if (!TryLocateByBuiltins(f, out var here))
        {
            Utils.Log("[Nav] where: no field / no player");
            return;
        }

        var rot = f.FLD_MODEL_GET_Y_ROTATE(here.Pc);
        Flow.Settle();
        var camYaw = f.FLD_CAMERA_GET_YAW();
        Flow.Settle();
        Utils.Log(
            $"[Nav] where: field {here.Major}_{here.Minor} div {here.Div} | pc {here.Pc} at ({here.X:F1}, {here.Y:F1}, {here.Z:F1}) rot {rot:F1} camYaw {camYaw:F1}");
        Utils.Log("[Nav] walls: " + WallTones.LastReading);
        // The entry lists are rebuilt for the current position every time the player asks where
        // they are.
        Rebuild(f, here);
        var reach = ByRoute(here, _present.ToList())?.Where(_walk.ContainsKey).ToList();

        // Without a known field name, the fallback reads, for example, "Field 5, 3, Metaverse".
        var name = FieldNames.Of(here.Major, here.Minor, here.Div)
                   ?? $"Field {here.Major}, {here.Minor}" +
                   (Native.Field.IsMetaverse(here.Major) ? ", Metaverse" : "");
        var zone = ZoneTracker.LabelOf(here.Major, here.Minor, here.Div);
        // The zone label is added only when it is non-empty and isn't already one of the name's
        // comma-separated parts. Example: the name "Shibuya, Station Square" with the zone
        // "Station Square" adds nothing.
        var zonePart = zone != "" && !name.Split(", ").Contains(zone) ? " " + zone + "." : "";
        // The room guide's line is spoken only when the guide belongs to the current major and
        // minor field.
        var card = RoomGuide.Current is { } g && g.Major == here.Major && g.Minor == here.Minor
            ? " " + RoomGuide.LineFor(g, here.X, here.Y, here.Z, false) : "";
        Speech.SayAsync($"{name}.{zonePart}{card} " +
                        $"Facing {Compass.Facing(rot)}, camera {Native.CompassWords.Name16(Native.CompassWords.Wind16(camYaw))}.{cubeNote(false)}{cubeNote(true)}");

        // Called twice, first with free false and then with free true; each call adds text only
        // when Orbit returns a note for that cube.
        string cubeNote(bool free)
        {
            var cube = Orbit.Cube(ShadowSites.ClampCut(here.Major, here.Minor), free);
            return Orbit.Note(cube) is { } note ? $" {note.Text}" : "";
        }
    }
    /// <summary>
    /// The camera keys: north turns the camera to the north heading (a quick second press locks it);
    /// left and right lock it a quarter turn from the heading it's held at, or from where it faces.
    /// </summary>
    private static void TurnCamera(IFlowCaller f, int quarterTurns, CameraLock lockAs)
    {
        if (f.FLD_GET_MAJOR() < 0) { Speech.SayAsync("Not in a field."); return; }
        Flow.Settle();
        var facing = f.FLD_CAMERA_GET_YAW();
        Flow.Settle();
        // With no held heading (NaN), a quarter turn counts from where the camera faces now.
        var heldYaw = float.IsNaN(Camera.HeldYaw) ? facing : Camera.HeldYaw;
        var heading = quarterTurns == 0
            ? Camera.GameYawOf(0)
            : Native.CompassWords.NextQuarterYaw(heldYaw, quarterTurns);
        var label = Native.CompassWords.Name16(Native.CompassWords.Wind16(heading));
        f.FLD_ROT_WORLD_CAMERA((int)MathF.Round(heading), 0);
        Flow.Settle();
        var now = f.FLD_CAMERA_GET_YAW();
        Flow.Settle();
        // A plain north press while a heading is already held keeps the lock and moves it to
        // north; the lock is not dropped.
        var held = lockAs == CameraLock.Lock || !float.IsNaN(Camera.HeldYaw);
        if (held)
            Camera.HoldYaw(heading);
        else
            Camera.Said(now);
        Utils.Log($"[Nav] camera: yaw {facing:F1} -> asked {heading:F0} ({label}) -> now {now:F1}{(held ? ", locked" : "")}");
        // Wraps the difference into the range -180 to 180 before comparing. The +540 keeps the
        // value positive, because C# % keeps the dividend's sign. Example: now 358 and heading 2
        // give 356, then 896 % 360 = 176, then -4. The absolute value 4 is under 5, so the camera
        // counts as pinned.
        var pinned = MathF.Abs(((now - heading) % 360 + 540) % 360 - 180) < 5;
        Native.Field.TryGetCamera(out var mode, out var locks);
        Utils.Log($"[Nav] camera mode {mode}, script locks {locks}");
        // If the camera didn't reach the asked heading, the real facing is spoken with "fixed
        // camera". Only a locking north press says "locked". Left and right also lock but are
        // spoken as plain "Camera" plus the heading.
        Speech.SayAsync(
            !pinned ? "Camera " + Compass.Facing(now) + ", fixed camera." :
            lockAs == CameraLock.Lock && quarterTurns == 0 ? "Camera locked " + label + "." : "Camera " + label + ".");
    }

    /// <summary>Lets go of the held camera heading.</summary>
    private static void ReleaseCamera(IFlowCaller f)
    {
        // Releases the held heading without checking for a field or reading the camera.
        Camera.Hold(-1);
        Speech.SayAsync("Camera free.");
    }
}
