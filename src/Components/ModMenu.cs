/*
 * Runs a spoken settings menu on its own background thread. Poll wakes every 15 ms and Tick turns
 * keyboard and pad state into single presses; those presses drive Move, Adjust, Enter and Back.
 * The position is held as _depth, _section and _row, plus a stack of help lists. Each row reads
 * and writes through its Get and Set delegates, so the menu keeps no values of its own, and every
 * change is spoken back. Opening blocks game input and suspends hotkeys, and every close path goes
 * through CloseQuietly, which releases both. The help tree comes from a JSON file read once at
 * construction, and its branches are built only when entered.
 */
using System.Runtime.InteropServices;
using p5r.accessibility.Audio;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Components.Voice;
using p5r.accessibility.Input;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The mod's own menu, opened with F1: the settings the mod already has, named and gathered
/// in one place, plus a restore for the lot. Up and Down walk the sections and their rows, a
/// Choice row moves with Left and Right through its words, an Off-On row toggles between its
/// two, Enter runs the section's button, Back steps out. No options file: each row reads and
/// writes through a delegate, and the mod's settings file keeps what this changes.
/// </summary>
internal sealed class ModMenu
{
    /// <summary>
    /// The order of these members must match the order of the array Down returns, because Tick
    /// indexes _was, _pressed and that array by (int)Key; all three have seven slots.
    /// </summary>
    private enum Key { F1, Up, Down, Left, Right, Enter, Back }

    /// <summary>
    /// Decides how Adjust, Enter and ValueText treat a row. Choice steps through Options, Check
    /// flips between 0 and 1, and Sound works a volume and an on/off switch through SoundSettings.
    /// </summary>
    private enum Kind { Choice, Check, Sound }

    /// <summary>
    /// KeyDown only samples whether a key is down at that moment, so a tap shorter than this
    /// interval can fall between two samples and be missed.
    /// </summary>
    private const int PollMs = 15;

    /// <summary>
    /// Windows virtual-key codes read by KeyDown.
    /// </summary>
    private const int VkF1 = 0x70, VkUp = 0x26, VkDown = 0x28, VkLeft = 0x25, VkRight = 0x27,
        VkReturn = 0x0D, VkEscape = 0x1B;

    /// <summary>
    /// Length of the window for the second Enter on Restore defaults. The first Enter sets
    /// _confirmUntil this far ahead of Environment.TickCount64.
    /// </summary>
    private const long ConfirmMs = 5000;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Set by Open and CloseQuietly on the poll thread; volatile, so other threads that read it see
    /// the latest value without a lock.
    /// </summary>
    internal static volatile bool IsOpen;

    /// <summary>
    /// Fixed at construction. The array order gives the "n of 6" numbering that SectionLine speaks.
    /// </summary>
    private readonly Section[] _sections;
    /// <summary>
    /// The previous sample of each key. A press counts only when a key goes from false here to true
    /// now.
    /// </summary>
    private readonly bool[] _was = new bool[7];
    /// <summary>
    /// True only during the tick in which that key went down.
    /// </summary>
    private readonly bool[] _pressed = new bool[7];
    /// <summary>
    /// The top level of help: Controls and Tips.
    /// </summary>
    private readonly List<HelpNode> _helpRoot;
    /// <summary>
    /// A stack of help lists, each with its cursor. The last entry is the list being read; Enter
    /// pushes and Back pops, and Back never pops the root entry.
    /// </summary>
    private readonly List<(List<HelpNode> nodes, int at)> _helpPath = new();
    /// <summary>
    /// _depth 0 is the section list and 1 is inside a section. _row means something only at depth 1
    /// in a section that has rows.
    /// </summary>
    private int _depth, _section, _row;
    /// <summary>
    /// 0 means no Restore confirmation is pending. Move, Adjust, Back and entering any other
    /// section all clear it, so the second Enter has to follow the first directly.
    /// </summary>
    private long _confirmUntil;
    /// <summary>
    /// Help is loaded and the sections are built before the poll thread starts, so Tick never sees
    /// _sections unset. Every row's Preview clip is loaded here too.
    /// </summary>
    internal ModMenu()
    {
        _helpRoot = BuildHelp(LoadHelp());
        _sections =
        [
            new Section("General", [.. ReadingRows(), .. ExploringRows(), .. WalkingRows()]),
            new Section("Sound settings", SoundSettingRows()),
            new Section("Sounds", SoundRows()),
            new Section("Help", [], IsHelp: true),
            new Section("Run the setup again", [], IsSetup: true),
            new Section("Restore defaults", [], IsRestore: true),
        ];
        // The thread has no stop; as a background thread it does not hold the process open at
        // exit.
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ModMenu" }.Start();
        Utils.Log("[ModMenu] ready (F1); help: Controls (Keyboard, Controller), Tips");
    }
    /// <summary>
    /// The Check rows turn a component's flag into 1 or 0 in Get, while Set writes only the
    /// settings key. After a toggle, the spoken value is therefore whatever that flag reads at that
    /// moment.
    /// </summary>
    private static Row[] ReadingRows() =>
    [
        new Row
        {
            // Adjust flips a Check row by comparing Get() with 1, so any value other than 1 counts
            // as unchecked.
            Name = "Read dialogue",
            Kind = Kind.Check,
            Desc = "Read the game's dialogue lines aloud. Unchecked is voice mode: the lines " +
                   "with voice acting are not read, so you hear the voice; lines with no voice, " +
                   "messages like saving and loading, choices, tutorials and the mod's own lines " +
                   "are still read. Shift and slash switches it anywhere.",
            Get = () => DialogueReader.ReaderOn ? 1 : 0,
            Set = v => ModSettings.SetBool("dialogue_reader", v == 1)
        },
        new Row
        {
            Name = "Cutscene descriptions",
            Kind = Kind.Check,
            Desc = "Describe the anime cutscenes and some story scenes as they play: what the " +
                   "picture shows, between the voices, never cutting them off.",
            Get = () => CutsceneDescriptions.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("cutscene_descriptions", v == 1)
        },
        new Row
        {
            Name = "Anime subtitles",
            Kind = Kind.Check,
            Desc = "Read the subtitles of the anime cutscenes as they appear, whether dialogue " +
                   "is read or not. Unchecked, they only go into the speech history.",
            Get = () => AnimeSubtitles.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("anime_subtitles", v == 1)
        },
        new Row
        {
            Name = "Menu and animation descriptions",
            Kind = Kind.Choice,
            Options = Looks.ModeNames,
            Desc = "How often a description is read: the short description of what a screen " +
                   "looks like, and of an animation such as the All-Out Attack and its finish.",
            Get = () => Looks.Mode, Set = v => Looks.Mode = v
        },
        new Row
        {
            Name = "Persona descriptions",
            Kind = Kind.Check,
            Desc = "Describe what each Persona and Shadow looks like: read last when its page " +
                   "or panel opens, and a Description row on I J K L.",
            Get = () => PersonaDescriptions.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("persona_descriptions", v == 1)
        }
    ];
    /// <summary>
    /// The Room details row is the odd one: its Get turns RoomGuide.FullOnEntry into index 1 or 0,
    /// while its Set stores the chosen index itself as the int setting room_detail.
    /// </summary>
    private static Row[] ExploringRows() =>
    [
        new Row
        {
            Name = "Street names",
            Kind = Kind.Check,
            Desc = "Say the name of the street, the doorway or the small room you walk into. In " +
                   "a Palace, the doorways.",
            Get = () => ZoneTracker.StreetNamesOn ? 1 : 0,
            Set = v => ModSettings.SetBool("street_names", v == 1)
        },
        new Row
        {
            Name = "Say objects nearby",
            Kind = Kind.Check,
            Desc = "Say an object's name when you walk up to it, like Sofa, Counter or Stairs, " +
                   "in a Palace and in the real world.",
            Get = () => NearbyObjects.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("objects_nearby", v == 1)
        },
        new Row
        {
            Name = "Describe rooms and corridors",
            Kind = Kind.Check,
            Desc = "In a Palace, when you walk into a room say its shape, its size and its ways " +
                   "out by compass, like L-shaped room, about 16 by 10 meters. 3 ways out: " +
                   "north east; south east; south west, door. In a corridor say the way it " +
                   "runs, like Corridor, north to south, 18 meters. Each is said again once " +
                   "you have been 4 meters away; quiet while a P route or auto-walk runs. " +
                   "Slash says the room or corridor you are in either way.",
            Get = () => RoomGuide.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("describe_rooms", v == 1)
        },
        new Row
        {
            Name = "Room details",
            Kind = Kind.Choice,
            Options = RoomGuide.DetailNames,
            Desc = "What a room says when you walk in. Short: its shape, its ways out and how " +
                   "many things are in it, like In it: 2 treasures, 1 Shadow, 3 hiding spots. " +
                   "Full: each thing with its direction, and what lies beyond each way, like " +
                   "north, door, to a corridor. Slash always says it in full. A way to a part " +
                   "of the map you have not explored yet says unexplored.",
            Get = () => RoomGuide.FullOnEntry ? 1 : 0,
            Set = v => ModSettings.SetInt("room_detail", v)
        },
        new Row
        {
            Name = "Say junctions and stairs",
            Kind = Kind.Check,
            Desc = "In a Palace, when you walk into a junction say its ways out by compass, " +
                   "like Junction: north, east, stairs up west; say Stairs up, east, 2 meters " +
                   "where a flight of stairs leads on; and say Dead end at the start of a " +
                   "corridor that goes nowhere, unless the wall sounds are on. Each is said " +
                   "again once you have been 4 meters away. Quiet while a P route or " +
                   "auto-walk runs.",
            Get = () => CorridorGuide.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("junctions_stairs", v == 1)
        },
        new Row
        {
            Name = "Say cover jumps",
            Kind = Kind.Check,
            Desc = "In a Palace, while you hide behind cover, say where the game would jump " +
                   "you, like Jump: cover, south west, 6 meters, or Jump: ambush the Shadow, " +
                   "north, 3 meters, each time it changes, with a beacon from there. Left and " +
                   "Right pick another target when there are several; Confirm jumps.",
            Get = () => CoverGuide.Enabled ? 1 : 0,
            Set = v => ModSettings.SetBool("cover_jumps", v == 1)
        },
        new Row
        {
            Name = "G cursor on the minimap",
            Kind = Kind.Check,
            Desc = "When checked, G opens the cursor over the game's own map drawing, north " +
                   "up and by squares, as the map screen's cursor does with M. Where the game " +
                   "draws no map of the area, and in Mementos, G opens the cursor over the " +
                   "walk map as before.",
            Get = () => MapCursor.MinimapOn ? 1 : 0,
            Set = v => ModSettings.SetBool("mapCursorMinimap", v == 1)
        }
    ];
    /// <summary>
    /// Two of these rows read the settings file directly, with their own default, instead of
    /// reading a component's flag.
    /// </summary>
    private static Row[] WalkingRows() =>
    [
        new Row
        {
            Name = "Always lock the camera to north",
            Kind = Kind.Check,
            Desc = "When checked, the camera faces north and stays there every time the game " +
                   "starts, as with Shift and I pressed twice. Shift and K still lets it go for " +
                   "the session.",
            Get = () => ModSettings.GetBool("always_camera_north", false) ? 1 : 0,
            Set = v =>
            {
                // Saving alone sets what happens at later starts; the next line applies the lock
                // now.
                ModSettings.SetBool("always_camera_north", v == 1);
                // Only checking acts at once; unchecking leaves the current camera hold as it is.
                if (v == 1) Camera.Hold(0);
            }
        },
        new Row
        {
            Name = "Limit auto walk to 20 meters",
            Kind = Kind.Check,
            Desc = "When checked, Backspace walks you, or drives the car in Mementos, only to " +
                   "something within 20 meters; farther, it says how far it is, and P guides " +
                   "you there instead.",
            Get = () => StickWalker.LimitOn ? 1 : 0,
            Set = v => ModSettings.SetBool("auto_walk_limit", v == 1)
        },
        new Row
        {
            Name = "Windows voice when no screen reader runs",
            Kind = Kind.Check,
            Desc = "When no screen reader is running, the mod speaks with a Windows voice " +
                   "instead. Unchecked, it stays silent until a screen reader starts. A screen " +
                   "reader that starts is used again by itself within a few seconds.",
            Get = () => ModSettings.GetBool("windows_voice", true) ? 1 : 0,
            Set = v =>
            {
                // The setting is saved for later starts, and the next call switches the speech
                // output now, with no restart.
                ModSettings.SetBool("windows_voice", v == 1);
                PrismOutput.SetWindowsVoice(v == 1);
            }
        }
    ];
    private static Row[] SoundSettingRows() =>
    [
        new Row
        {
            // The description is chosen once, at construction, by whether NavAudio.Hrtf loaded.
            Name = "3D sound (HRTF)",
            Kind = Kind.Check,
            Desc = NavAudio.Hrtf != null
                ? "For headphones. Every sound that comes from a place is heard from its real " +
                  "direction, behind and above or below included, through a measured head (the " +
                  "Neumann KU100 of the SADIE II database). Off: left and right panning as " +
                  "before."
                : "3D sound unavailable: the head file is missing from the mod's hrtf folder. " +
                  "Sounds use left and right panning.",
            Get = () => BeaconVoice.Hrtf3D ? 1 : 0,
            Set = v =>
            {
                // Without a head file, Set does nothing: Get keeps reporting the old
                // BeaconVoice.Hrtf3D, so the row cannot be changed.
                if (NavAudio.Hrtf == null) return;
                ModSettings.SetBool("hrtf_3d", v == 1);
                BeaconVoice.Hrtf3D = v == 1;
            }
        },
        new Row
        {
            Name = "Always turn on wall sounds",
            Kind = Kind.Check,
            Desc = "When checked, the wall sounds are on every time the game starts. Shift and " +
                   "period still turn them off for the session.",
            Get = () => ModSettings.GetBool("always_wall_sounds", true) ? 1 : 0,
            Set = v =>
            {
                // Saving alone governs later starts; checking also turns the wall sounds on now.
                ModSettings.SetBool("always_wall_sounds", v == 1);
                // Unchecking does not turn the sounds off for this session.
                if (v == 1) WallTones.Enabled = true;
            }
        },
        new Row
        {
            Name = "Where the opening sound plays",
            Kind = Kind.Choice,
            Options = OpeningWinds.WhereNames,
            Desc = "The wind when a wall you walked along ends in a way through: only in the " +
                   "Metaverse, the Palaces and Mementos, or everywhere you walk. Its volume and " +
                   "on and off are the Opening sound row in Sounds.",
            Get = () => OpeningWinds.Where,
            Set = v => ModSettings.SetInt("opening_where", v)
        },
        new Row
        {
            Name = "Shadow sounds",
            Kind = Kind.Choice,
            Options = SpotSounds.ShadowModeNames,
            Desc = "When the Shadows in a Palace sound from where they are, within 20 meters: " +
                   "only while you hold the Third Eye, or always.",
            Get = () => SpotSounds.ShadowMode,
            Set = v => ModSettings.SetInt("shadow_sound_mode", v)
        },
        new Row
        {
            Name = "Shadows facing or chasing you",
            Kind = Kind.Check,
            Desc = "A Shadow within 20 meters that faces you or chases you sounds from where " +
                   "it is even without the Third Eye, and its sound is higher.",
            Get = () => SpotSounds.SeenOn ? 1 : 0,
            Set = v => ModSettings.SetBool("shadow_seen", v == 1)
        }
    ];
    /// <summary>
    /// Builds one row per SoundOrder entry, taking name and description from SoundSettings.All with
    /// the sound's enum value as the index. Each preview clip loads here, once. Sounds with no arm
    /// in the switch, such as Door and Hazard, fall to the last arm and preview with wallDoor.wav.
    /// </summary>
    private static Row[] SoundRows()
    {
        // The length and order come from SoundOrder alone, not from every ModSound.
        var rows = new Row[SoundOrder.Length];
        for (var i = 0; i < rows.Length; i++)
        {
            var sound = SoundOrder[i];
            rows[i] = new Row
            {
                Name = SoundSettings.All[(int)sound].Name,
                Desc = SoundSettings.All[(int)sound].Desc,
                Kind = Kind.Sound,
                Sound = sound,
                Preview = sound switch
                {
                    ModSound.BeaconRealWorld => OneShot.Load("beacon2.wav", 0.8f),
                    ModSound.BeaconMetaverse => OneShot.Load("beacon3.wav", 0.8f),
                    ModSound.ThirdEye => OneShot.Load("thirdEyeBeacon.wav", 1.2f),
                    ModSound.TurnCue => UiSounds.TurnCue,
                    ModSound.Arrival => UiSounds.Arrival,
                    ModSound.Category => UiSounds.Category,
                    ModSound.Item => UiSounds.Item,
                    ModSound.Walls => OneShot.Load("wallNorth.wav", 0.32f),
                    ModSound.Shadow => OneShot.Load("shadowsound-001.wav", 0.4f),
                    ModSound.TreasureDemon => OneShot.Load("goldhand-001.wav", 0.6f),
                    ModSound.ShadowLine => OneShot.Load("shadowLine.wav", 0.8f),
                    ModSound.AmbushPrompt => CheckPrompt.AmbushSound,
                    ModSound.GrapplePrompt => GrappleGuide.PromptSound,
                    ModSound.Loot => OneShot.Load("itemBeacon.wav", 1.8f),
                    ModSound.Npc => OneShot.Load("npcBeacon.wav", 2f),
                    ModSound.Action => OneShot.Load("actionSound.wav", 0.6f),
                    ModSound.Stairs => OneShot.Load("stairsUp.wav", 0.8f),
                    ModSound.WayOut => OneShot.Load("wayOut.wav", 0.8f),
                    ModSound.Bump => OneShot.Load("bump2.wav", 0.6f),
                    ModSound.Opening => OneShot.Load("openingSide.wav", 0.5f),
                    ModSound.MapCursor => OneShot.Load("mapCursor.wav", 0.5f),
                    ModSound.ListEnd => UiSounds.Edge,
                    ModSound.MinigameTone => OneShot.FromSamples(AimTone.PreviewSamples()),
                    ModSound.MinigameCue => OneShot.FromSamples(MinigameCue.Samples()),
                    ModSound.MinigameMiss => OneShot.FromSamples(MinigameCue.MissSamples()),
                    _ => OneShot.Load("wallDoor.wav", 0.55f)
                }
            };
        }
        return rows;
    }
    /// <summary>
    /// Never throws. A missing file, a JSON null or any read or parse error each gives an empty
    /// HelpFile, and its empty groups later make Enter say "nothing here".
    /// </summary>
    private static HelpFile LoadHelp()
    {
        try
        {
            var path = Utils.DataPath("help_content.json");
            if (!File.Exists(path)) { Utils.Log("[ModMenu] help_content.json not found — the mod keys' help is empty"); return new HelpFile(); }
            // Case-insensitive matching lets lower-case JSON keys such as "help" or "tips" fill
            // the HelpFile properties.
            var file = System.Text.Json.JsonSerializer.Deserialize<HelpFile>(File.ReadAllText(path),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON document that is the literal null deserializes to null, which this fallback
            // replaces.
            return file ?? new HelpFile();
        }
        catch (Exception e)
        {
            Utils.LogError("[ModMenu] help load failed: " + e.GetType().Name + ": " + e.Message);
            return new HelpFile();
        }
    }
    /// <summary>
    /// The Children are lambdas, so nothing under Controls or Tips is built until Enter opens it.
    /// Each opening builds it again, so the game keys show the bindings as they are at that time.
    /// </summary>
    private static List<HelpNode> BuildHelp(HelpFile file) =>
    [
        new HelpNode { Name = "Controls", Children = () =>
            [
                Games("Keyboard", file.Help, pad: false),
                Games("Controller", file.Controller, pad: true)
            ]
        },
        new HelpNode { Name = "Tips", Children = () => Groups(file.Tips) }
    ];
    /// <summary>
    /// Makes one branch per category from KeyConfigMenu.AllRows and one leaf per action, read as
    /// controller buttons or keyboard keys by pad. An action with no binding reads "Not bound".
    /// </summary>
    private static List<HelpNode> GameKeys(bool pad) =>
        [.. KeyConfigMenu.AllRows().Select(c => new HelpNode
        {
            Name = c.category,
            Children = () => [.. c.rows.Select(r => new HelpNode
            {
                Name = r.name,
                Text = Sentence((pad ? KeyBindings.Buttons(r.action) : KeyBindings.KeyboardKeys(r.action)) ?? "Not bound")
            })]
        })];
    /// <summary>
    /// Capitalizes the first character and ends the text with a period unless it already ends in a
    /// period, question mark or exclamation mark; "press q" becomes "Press q.". An empty string
    /// comes back unchanged, which keeps s[0] and s[^1] from failing.
    /// </summary>
    private static string Sentence(string s)
    {
        if (s.Length == 0) return s;
        s = char.ToUpperInvariant(s[0]) + s[1..];
        return ".?!".Contains(s[^1]) ? s : s + ".";
    }
    /// <summary>
    /// One failing tick is logged and followed by a 500 ms pause, so a repeating error is not
    /// logged every 15 ms; the loop itself never ends.
    /// </summary>
    private void Poll()
    {
        while (true)
        {
            Thread.Sleep(PollMs);
            try { Tick(); }
            catch (Exception e) { Utils.LogError("[ModMenu] " + e.GetType().Name + ": " + e.Message); Thread.Sleep(500); }
        }
    }
    private bool[] Down()
    {
        // While the menu is open, the pad's own buttons drive it too: Up, Down, Left, Right,
        // Enter and Back. Closed, they are left to the game.
        var pad = IsOpen ? InputBlock.PadButtons : (ushort)0;
        // One entry per Key, in enum order. F1 also answers PadKeys.MenuChord, even while the menu
        // is closed.
        return [
            KeyDown(VkF1) || PadKeys.MenuChord,
            KeyDown(VkUp) || (pad & 0x0001) != 0,
            KeyDown(VkDown) || (pad & 0x0002) != 0,
            KeyDown(VkLeft) || (pad & 0x0004) != 0,
            KeyDown(VkRight) || (pad & 0x0008) != 0,
            KeyDown(VkReturn) || (pad & 0x1000) != 0,
            KeyDown(VkEscape) || (pad & 0x2000) != 0];
    }
    /// <summary>
    /// Runs on the poll thread. It records this tick's presses, then performs at most one action.
    /// </summary>
    private void Tick()
    {
        // With the game out of focus, every key is marked as held. A key already down when focus
        // returns is not taken as a press; it has to be released and pressed again.
        if (!Utils.GameHasFocus()) { Array.Fill(_was, true); return; }
        var now = Down();
        // Edge detection: if Enter is held across three ticks, _pressed is true only in the first.
        for (var i = 0; i < now.Length; i++) { _pressed[i] = now[i] && !_was[i]; _was[i] = now[i]; }
        // _was is still updated while the setup runs, so keys held when it closes do not fire
        // here.
        if (SetupWizard.IsOpen) return;   // its window reads its own keys
        // F1 is checked before IsOpen, so the same press both opens and closes the menu.
        if (_pressed[(int)Key.F1])
        {
            if (IsOpen) Close();
            else Open();
            return;
        }
        if (!IsOpen) return;
        // Only one action runs per tick, Up first and Back last. Any other key pressed in the same
        // tick is lost, because _was already holds it as down.
        if (_pressed[(int)Key.Up]) Move(-1);
        else if (_pressed[(int)Key.Down]) Move(1);
        else if (_pressed[(int)Key.Left]) Adjust(-1);
        else if (_pressed[(int)Key.Right]) Adjust(1);
        else if (_pressed[(int)Key.Enter]) Enter();
        else if (_pressed[(int)Key.Back]) Back();
    }
    /// <summary>
    /// Always starts at the first section at depth 0. _row and _helpPath are reset later, by Enter.
    /// </summary>
    private void Open()
    {
        IsOpen = true;
        // Paired with Release(1) in CloseQuietly.
        InputBlock.Block(1);
        Hotkeys.Suspended = true;
        // Down has ignored pad buttons until IsOpen became true. Copying the current state into
        // _was keeps a pad button held while opening from counting as a new press on the next
        // tick.
        var held = Down();
        Array.Copy(held, _was, held.Length);
        _depth = 0;
        _section = 0;
        _confirmUntil = 0;
        Speech.SayAsync("Mod menu. " + SectionLine());
        Utils.Log("[ModMenu] open");
    }
    /// <summary>
    /// Closes the menu and says so.
    /// </summary>
    private void Close()
    {
        CloseQuietly();
        Speech.SayAsync("Mod menu closed.");
    }
    /// <summary>
    /// Used on its own when handing over to the setup, so no closing line is spoken then.
    /// </summary>
    private void CloseQuietly()
    {
        IsOpen = false;
        InputBlock.Release(1);
        Hotkeys.Suspended = false;
        Utils.Log("[ModMenu] closed");
    }
    private Section Current => _sections[_section];
    /// <summary>
    /// A true modulo, so stepping below 0 wraps to the end. Wrap(-1, 6) is (-1 + 6) % 6 = 5, and
    /// Wrap(6, 6) is 0. Callers never pass n = 0: empty help lists are not entered, and only
    /// sections with rows are entered as rows.
    /// </summary>
    private static int Wrap(int v, int n) => (v % n + n) % n;
    /// <summary>
    /// Steps through sections, the current help list or the rows, depending on depth and section.
    /// </summary>
    private void Move(int dir)
    {
        // Any move cancels a pending Restore confirmation.
        _confirmUntil = 0;
        if (_depth == 0)
        {
            _section = Wrap(_section + dir, _sections.Length);
            UiSounds.Category?.Play();
            Speech.SayAsync(SectionLine());
        }
        else if (_depth == 1 && Current.IsHelp)
        {
            // Entries of the list are value tuples, so the cursor is changed by writing back a
            // whole new tuple, not by editing the copy.
            var (nodes, at) = _helpPath[^1];
            _helpPath[^1] = (nodes, Wrap(at + dir, nodes.Count));
            (nodes[_helpPath[^1].at].Children == null ? UiSounds.Item : UiSounds.Category)?.Play();
            Speech.SayAsync(NodeLine());
        }
        else if (_depth == 1)
        {
            _row = Wrap(_row + dir, Current.Rows.Length);
            UiSounds.Item?.Play();
            Speech.SayAsync(RowLine());
        }
    }
    /// <summary>
    /// Acts only on a row in a row section. At depth 0 and in help, Left and Right do nothing but
    /// still cancel a pending Restore.
    /// </summary>
    private void Adjust(int dir)
    {
        _confirmUntil = 0;
        if (_depth != 1 || Current.IsHelp)
            return;
        var row = Current.Rows[_row];
        switch (row.Kind)
        {
            case Kind.Choice:
                // Cycles with wrap-around: with 3 options at index 2, Right gives 0.
                row.Set(Wrap(row.Get() + dir, row.Options.Length));
                Speech.SayAsync($"{row.Name}, {ValueText(row)}.");
                break;
            case Kind.Check:
                // dir is ignored here, so Left and Right both flip the row.
                row.Set(row.Get() == 1 ? 0 : 1);
                Speech.SayAsync($"{row.Name}, {ValueText(row)}.");
                break;
            case Kind.Sound:
                // Steps of 10, clamped to 0 through 200: 200 + 10 stays 200. The preview then
                // plays at volume / 100, so 150 plays at 1.5, even if the sound is switched off.
                var volume = Math.Clamp(SoundSettings.Volume(row.Sound) + dir * 10, 0, 200);
                SoundSettings.SetVolume(row.Sound, volume);
                row.Preview?.PlayAt(volume / 100f);
                Speech.SayAsync($"{row.Name}, {volume} percent.");
                break;
        }
    }
    /// <summary>
    /// What Enter does depends on the depth and on the section's flags.
    /// </summary>
    private void Enter()
    {
        if (_depth == 0)
        {
            // The Restore branch does not clear _confirmUntil, because that window is what Restore
            // checks. Setup closes the menu and raises the wizard's flag; while the wizard is
            // open, Tick returns early. Help restarts at its root, and a row section starts at row
            // 0.
            if (Current.IsRestore) Restore();
            else if (Current.IsSetup) { CloseQuietly(); SetupWizard.Requested = true; }
            else { _confirmUntil = 0; if (Current.IsHelp) { _helpPath.Clear(); _helpPath.Add((_helpRoot, 0)); _depth = 1; Speech.SayAsync("Help. " + NodeLine()); } else { _depth = 1; _row = 0; Speech.SayAsync(Current.Name + ". " + RowLine()); } }
            return;
        }
        if (_depth == 1 && Current.IsHelp)
        {
            // The node under the cursor in the current help list.
            var node = _helpPath[^1].nodes[_helpPath[^1].at];
            // A leaf has nothing to open, so its text is read again.
            if (node.Children == null) { Speech.SayAsync(NodeLine()); return; }
            // The child list is built at this moment.
            var list = node.Children();
            if (list.Count == 0) { Speech.SayAsync(node.Name + ": nothing here."); return; }
            _helpPath.Add((list, 0));
            Speech.SayAsync(node.Name + ". " + NodeLine());
            return;
        }
        var row = Current.Rows[_row];
        // Enter on a Choice or Check row works like Right.
        if (row.Kind != Kind.Sound)
        {
            Adjust(1);
            return;
        }
        bool on;
        // The wall sounds keep their on/off in WallTones.Enabled, not in SoundSettings; SoundOn
        // reads the same flag.
        if (row.Sound == ModSound.Walls)
        {
            on = !WallTones.Enabled;
            WallTones.Enabled = on;
        }
        else
        {
            on = !SoundSettings.On(row.Sound);
            SoundSettings.SetOn(row.Sound, on);
        }
        // The preview plays only when the sound is turned on.
        if (on) row.Preview?.PlayAt(SoundSettings.Volume(row.Sound) / 100f);
        Speech.SayAsync($"{row.Name}, {(on ? "on" : "off")}.");
    }
    /// <summary>
    /// Pops one help level while deeper than the help root. From the help root or a row section it
    /// goes back to depth 0, and at depth 0 it closes the menu. _helpPath is not cleared when
    /// leaving help; Enter rebuilds it.
    /// </summary>
    private void Back()
    {
        _confirmUntil = 0;
        if (_depth == 1 && Current.IsHelp && _helpPath.Count > 1) { _helpPath.RemoveAt(_helpPath.Count - 1); Speech.SayAsync(NodeLine()); return; }
        if (_depth == 1) { _depth = 0; Speech.SayAsync(SectionLine()); }
        else Close();
    }
    /// <summary>
    /// Needs two Enters. If the first is at 10000 ms, the window ends at 15000; an Enter at 13000
    /// restores, while one at 16000 only opens a new window.
    /// </summary>
    private void Restore()
    {
        // TickCount64 counts milliseconds since system start and does not wrap in practice.
        var now = Environment.TickCount64;
        if (now < _confirmUntil)
        {
            _confirmUntil = 0;
            // Looks.Mode is set through its own property; the other values are written as settings
            // keys.
            Looks.Mode = 0;
            ModSettings.SetBool("always_camera_north", false);
            ModSettings.SetBool("always_wall_sounds", true);
            ModSettings.SetBool("hrtf_3d", true);
            ModSettings.SetBool("objects_nearby", true);
            ModSettings.SetBool("junctions_stairs", true);
            ModSettings.SetBool("describe_rooms", true);
            ModSettings.SetInt("room_detail", 0);
            ModSettings.SetBool("cover_jumps", true);
            ModSettings.SetBool("cutscene_descriptions", true);
            ModSettings.SetBool("persona_descriptions", true);
            ModSettings.SetBool("anime_subtitles", false);
            ModSettings.SetBool("dialogue_reader", true);
            ModSettings.SetInt("shadow_sound_mode", 0);
            ModSettings.SetInt("opening_where", 1);
            ModSettings.SetBool("shadow_seen", true);
            ModSettings.SetBool("street_names", true);
            ModSettings.SetBool("auto_walk_limit", true);
            ModSettings.SetBool("mapCursorMinimap", false);
            ModSettings.SetBool("windows_voice", true);
            // These lines also apply the live state now: the Windows voice is switched back on,
            // and 3D sound is turned on only if a head file loaded.
            PrismOutput.SetWindowsVoice(true);
            BeaconVoice.Hrtf3D = NavAudio.Hrtf != null;
            // Covers every ModSound value, not just SoundOrder. Volumes go back to 100 and every
            // sound is switched on except Walls, whose on/off in WallTones is left as it is.
            foreach (var sound in Enum.GetValues<ModSound>())
            {
                SoundSettings.SetVolume(sound, 100);
                if (sound != ModSound.Walls) SoundSettings.SetOn(sound, true);
            }
            Speech.SayAsync("Every setting is back to its default.");
            Utils.Log("[ModMenu] defaults restored");
            return;
        }
        // Opens the window for a second Enter.
        _confirmUntil = now + ConfirmMs;
        Speech.SayAsync("Press Enter again to put every setting back to its default.");
    }
    /// <summary>
    /// For example "Sounds, 3 of 6.". The setup and restore sections add a hint about what Enter
    /// will do.
    /// </summary>
    private string SectionLine()
    {
        var line = $"{Current.Name}, {_section + 1} of {_sections.Length}.";
        if (Current.IsSetup)
            return line + " Press Enter for the setup's questions: voice mode, headphones, " +
                          "descriptions, auto walk.";
        return Current.IsRestore ? line + " Press Enter twice to put every setting back to its default." : line;
    }
    /// <summary>
    /// For example "Read dialogue, checked.", then the description, then "1 of 15.", since General
    /// holds 5 + 7 + 3 rows.
    /// </summary>
    private string RowLine()
    {
        var row = Current.Rows[_row];
        return $"{row.Name}, {ValueText(row)}. {row.Desc} {_row + 1} of {Current.Rows.Length}.";
    }
    /// <summary>
    /// A branch gives its name and position; a leaf adds its text before the position.
    /// </summary>
    private string NodeLine()
    {
        var (nodes, at) = _helpPath[^1];
        var node = nodes[at];
        return node.Children != null
            ? $"{node.Name}, {at + 1} of {nodes.Count}."
            : $"{node.Name}. {node.Text} {at + 1} of {nodes.Count}.";
    }
    /// <summary>
    /// A Choice index is clamped before lookup, so with 3 options a Get of 5 names the last option.
    /// A Sound row reads as, for example, "on, 100 percent".
    /// </summary>
    private static string ValueText(Row row) => row.Kind switch
    {
        Kind.Choice => row.Options[Math.Clamp(row.Get(), 0, row.Options.Length - 1)],
        Kind.Check => row.Get() == 1 ? "checked" : "not checked",
        _ => $"{(SoundOn(row.Sound) ? "on" : "off")}, {SoundSettings.Volume(row.Sound)} percent"
    };
    /// <summary>
    /// The Walls sound takes its on/off from WallTones, every other sound from SoundSettings.
    /// </summary>
    private static bool SoundOn(ModSound s) => s == ModSound.Walls ? WallTones.Enabled : SoundSettings.On(s);
    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down at the moment of the call.
    /// </summary>
    private static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    /// <summary>
    /// The Sounds section's rows, in the order they are read.
    /// </summary>
    private static readonly ModSound[] SoundOrder =
    [
        ModSound.BeaconRealWorld, ModSound.BeaconMetaverse, ModSound.ThirdEye,
        ModSound.TurnCue, ModSound.Arrival, ModSound.Walls, ModSound.Door,
        ModSound.Opening, ModSound.Bump, ModSound.MapCursor, ModSound.Shadow,
        ModSound.TreasureDemon, ModSound.ShadowLine, ModSound.AmbushPrompt,
        ModSound.GrapplePrompt, ModSound.Loot, ModSound.Action, ModSound.Stairs,
        ModSound.WayOut, ModSound.Hazard, ModSound.Npc, ModSound.Category, ModSound.Item,
        ModSound.ListEnd, ModSound.MinigameTone, ModSound.MinigameCue, ModSound.MinigameMiss
    ];
    /// <summary>
    /// One mutable class serves all kinds, and the fields a kind does not use keep their defaults.
    /// Options is filled only for Choice rows, Sound and Preview only for Sound rows, and Sound
    /// rows keep the empty Get and Set.
    /// </summary>
    private sealed class Row
    {
        public Kind Kind;
        public ModSound Sound;
        public OneShot? Preview;
        public string Name = "";
        public string Desc = "";
        public string[] Options = [];
        public Func<int> Get = () => 0;
        public Action<int> Set = _ => { };
    }
    /// <summary>
    /// At most one flag is set per section. A flagged section makes Enter act at once instead of
    /// opening rows, except Help, which opens its own tree.
    /// </summary>
    private sealed record Section(string Name, Row[] Rows, bool IsHelp = false, bool IsRestore = false, bool IsSetup = false);
    /// <summary>
    /// One help entry as it appears in the JSON.
    /// </summary>
    private sealed class HelpItem { public string Name { get; set; } = ""; public string Text { get; set; } = ""; }
    /// <summary>
    /// A named group of entries; groups with no items are dropped by Groups.
    /// </summary>
    private sealed class HelpGroup { public string Name { get; set; } = ""; public HelpItem[] Items { get; set; } = []; }
    /// <summary>
    /// The three arrays are filled from the JSON properties Help, Controller and Tips, and stay
    /// empty when a property is absent.
    /// </summary>
    private sealed class HelpFile { public HelpGroup[] Help { get; set; } = []; public HelpGroup[] Controller { get; set; } = []; public HelpGroup[] Tips { get; set; } = []; }
    /// <summary>
    /// A null Children marks a leaf whose Text is read; otherwise Children builds the branch's list
    /// when Enter opens it.
    /// </summary>
    private sealed class HelpNode { public string Name = ""; public string Text = ""; public Func<List<HelpNode>>? Children; }
    /// <summary>
    /// Skips groups that have no items. With pad set, each name and text is passed through
    /// PadWords.Say first.
    /// </summary>
    private static List<HelpNode> Groups(HelpGroup[] groups, bool pad = false) =>
        [.. groups.Where(g => g.Items.Length != 0).Select(g => new HelpNode
        {
            Name = g.Name,
            Children = () => [.. g.Items.Select(i => pad ? new HelpNode { Name = PadWords.Say(i.Name), Text = PadWords.Say(i.Text) } : new HelpNode { Name = i.Name, Text = i.Text })]
        })];
    /// <summary>
    /// Builds the Keyboard or Controller branch: Mod keys come from the JSON groups, Game keys from
    /// the current bindings.
    /// </summary>
    private static HelpNode Games(string name, HelpGroup[] mod, bool pad) => new()
    {
        Name = name,
        Children = () => [new HelpNode { Name = "Mod keys", Children = () => Groups(mod, pad) }, new HelpNode { Name = "Game keys", Children = () => GameKeys(pad) }]
    };
}
