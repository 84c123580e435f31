/*
 * Keeps a volume and an on/off switch for each sound listed in All, and saves both through
 * ModSettings under names built from the entry's Key. Load fills both arrays from the saved
 * settings. Each setter changes one sound and saves it at once. Gain turns the pair into the
 * multiplier the sound plays at. A sound is found by casting its ModSound to int, so ModSound, All
 * and both arrays share one order. Until Load runs, every volume is 0 and every switch off, so
 * Gain gives 0 for every sound.
 */
using NAudio.Wave;
using Reloaded.Mod.Interfaces;
using System.Runtime.InteropServices;

namespace p5r.accessibility;

// Per-sound volume and on/off, saved with the mod's own settings.
internal static class SoundSettings
{
    /// <summary>
    /// Key is the fixed part of the two setting names, "vol_" + Key and "on_" + Key. Name and Desc
    /// are the sound's label and description.
    /// </summary>
    internal record Info(string Key, string Name, string Desc);

    /// <summary>
    /// Position matters: entry i is the sound whose ModSound value is i, so a new sound must sit at
    /// the same place here and in ModSound.
    /// </summary>
    internal static readonly Info[] All =
    [
        new("beacon_real", "Beacon, real world", "The beacon that leads you along a route, in the real world."),
        new("beacon_metaverse", "Beacon, Metaverse", "The beacon that leads you along a route, in the Metaverse."),
        new("third_eye", "Third Eye tone", "The steady tone from the next turn while you hold the Third Eye."),
        new("turn_cue", "Turn cue", "The switch sound when you pass a turn while holding the Third Eye."),
        new("arrival", "Arrival sound", "The sound when you reach the place you were guided or walked to."),
        new("category", "Category sound", "The flip when you change category in the scanner, or section in this menu."),
        new("item", "Item sound", "The tick when you move to another entry in the scanner, or row in this menu."),
        new("walls", "Wall sounds", "The four wall sounds around you. On and off here is the same as Shift and period, for this session."),
        new("door", "Door sound", "The sound of a door or a way through, heard with the wall sounds."),
        new("shadow", "Shadow sound", "A Shadow, from where it is: when you select it in the Shadows list, and every Shadow near you while you hold the Third Eye."),
        new("treasure_demon", "Treasure Demon sound", "The same for a Treasure Demon, the rare golden Shadow."),
        new("shadow_line", "Shadow in line sound", "Ticks from a Shadow while it stands straight north, east, south or west of you with no wall between you, faster as it nears: within 15 meters in a Palace, 40 in Mementos."),
        new("ambush_prompt", "Ambush prompt sound", "A bright double chime when the game offers an ambush on a Shadow: press now to strike first."),
        new("treasure", "Treasure sound", "Something to steal in a Palace, from where it is: when you select it in the Treasures list, and every one near you while you hold the Third Eye."),
        new("npc", "NPC sound", "A person near you, from where they are, while you walk: the people within 20 meters take turns. Quiet while you hold the Third Eye. Off here turns it off."),
        new("action", "Action sound", "In a Palace, a climb, a jump or any other action you can walk to, from where it is: the ones within 20 meters take turns, while you walk and while you hold the Third Eye. Off here turns it off."),
        new("bump", "Bump sound", "When you walk into a wall, or anything that stops you, the bump sound from the way you pushed."),
        new("map_cursor", "Map cursor sound", "The tick of the map cursor (G) at each step, from where the cursor is: quieter the farther it goes from you, higher when it is higher up; and its sound when it opens and closes. Its bump is the bump sound."),
        new("list_end", "End of list sound", "When you press past the end of a list: the scanner's entries, the battle panels' I J K L."),
        new("minigame_tone", "Minigame aim tone", "In darts while you hold the aim, in batting for the bat's angle, in fishing for the cast's length and the reel's needle: a tone that rises the farther you are from the right spot, and turns steady when you are on it."),
        new("minigame_cue", "Minigame cue", "A short chime early enough that pressing when you hear it lands on time: the batting swing, the fishing cast, the golf bar of the retro games; and the fishing bite. With it, the soft tick when the fishing arrow points at a fish."),
        new("minigame_miss", "Minigame miss sound", "In the retro games on the console: a low buzz when a wrong key sends a command or a memory row back to its start, when the time runs out, and when a golf shot misses."),
        new("grapple_prompt", "Grapple prompt sound", "The ambush prompt's chime when the game offers the grappling hook: press its key now to swing."),
        new("stairs", "Stairs sound", "Stairs, three rising steps for up and three falling for down: from where they are while you walk near them on their floor, when you select them in the scanner, and as you start up or down a flight."),
        new("way_out", "Way out sound", "A way out of the room when you select it in the This room list, from where it is: higher when it leads to the unexplored."),
        new("hazard", "Hazard sound", "In a Palace, while you hold the Third Eye, each hazard near you sounds from its nearest point: one sound for a hazard you can get past, a lower one for a hazard you cannot. Also once when you select it in the Hazards list."),
        new("opening", "Opening sound", "A wind when a wall you were walking along ends in a way through, from that side: a whoosh for a way left or right, a whistle for a way ahead, or lower for a way behind. On foot everywhere and in the Mementos car; a hazard that blocks the way counts as a wall once the game has shown it.")
    ];

    /// <summary>
    /// Percent for each sound, at the same index as All. Sizing it from All keeps it from being
    /// shorter than the list.
    /// </summary>
    private static readonly int[] _volume = new int[All.Length];
    /// <summary>
    /// Switch for each sound, at the same index as All.
    /// </summary>
    private static readonly bool[] _on = new bool[All.Length];

    /// <summary>
    /// Reads every sound's saved settings, so it must run before Gain is relied on.
    /// </summary>
    internal static void Load()
    {
        for (var i = 0; i < All.Length; i++)
        {
            // A missing setting gives 100. A saved 250 becomes 200, and a saved -5 becomes 0.
            _volume[i] = Math.Clamp(ModSettings.GetInt("vol_" + All[i].Key, 100), 0, 200);
            // A missing setting leaves the sound on.
            _on[i] = ModSettings.GetBool("on_" + All[i].Key, true);
        }
    }

    // What a sound plays at: 0 when it is off, else the volume you set (100 percent is what it is at normally).
    // The walls' own on and off is not checked here.
    internal static float Gain(ModSound s) => s != ModSound.Walls && !_on[(int)s] ? 0f : _volume[(int)s] / 100f;

    /// <summary>
    /// Returns the percent even while the sound is off, so the set volume survives being switched
    /// off and on.
    /// </summary>
    internal static int Volume(ModSound s) => _volume[(int)s];

    internal static void SetVolume(ModSound s, int percent)
    {
        // Clamps before saving, so the stored value stays within 0 to 200: SetVolume(s, 300) keeps
        // and saves 200.
        _volume[(int)s] = Math.Clamp(percent, 0, 200);
        ModSettings.SetInt("vol_" + All[(int)s].Key, _volume[(int)s]);
    }

    /// <summary>
    /// For Walls this still reports the saved switch, even though Gain ignores it.
    /// </summary>
    internal static bool On(ModSound s) => _on[(int)s];

    internal static void SetOn(ModSound s, bool on)
    {
        // Updates memory first, so Gain sees the change at once, then saves it.
        _on[(int)s] = on;
        ModSettings.SetBool("on_" + All[(int)s].Key, on);
    }
}
