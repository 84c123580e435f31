/*
 * Names each sound the mod scales on its own; OneShot.Play passes its entry to SoundSettings.Gain
 * for the playback level.
 */
namespace p5r.accessibility;

internal enum ModSound
{
    BeaconRealWorld,
    BeaconMetaverse,
    ThirdEye,
    TurnCue,
    Arrival,
    Category,
    Item,
    Walls,
    Door,
    Shadow,
    TreasureDemon,
    ShadowLine,
    AmbushPrompt,
    Loot,
    Npc,
    Action,
    Bump,
    MapCursor,
    ListEnd,
    MinigameTone,
    MinigameCue,
    MinigameMiss,
    GrapplePrompt,
    Stairs,
    WayOut,
    Hazard,
    Opening,
}
