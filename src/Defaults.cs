/*
 * Default values for the mod's settings: switches as bools, levels and choices as ints.
 * WindowsVoiceKey is a settings key name, not a value.
 */
namespace p5r.accessibility;

internal static class Defaults
{
    public const int MenuDescriptions = 0;
    public const bool AlwaysCameraNorth = false;
    public const bool AlwaysWallSounds = true;
    public const bool ObjectsNearby = true;
    public const bool WindowsVoice = true;
    public const string WindowsVoiceKey = "windows_voice";
    public const bool Hrtf3D = true;
    public const bool JunctionsAndStairs = true;
    public const bool CutsceneDescriptions = true;
    public const bool PersonaDescriptions = true;
    public const bool AnimeSubtitles = false;
    public const bool DialogueReader = true;
    public const bool CoverJumps = true;
    public const int RoomDetail = 0;
    public const bool DescribeRooms = true;
    public const bool StreetNames = true;
    public const int OpeningWhere = 1;
    public const int ShadowSounds = 0;
    public const bool ShadowsSeeingYou = true;
    public const bool AutoWalkLimit = true;
    public const bool MapCursorMinimap = false;
    /// <summary>
    /// Volume defaults to 100, the only numeric default other than 0 or 1.
    /// </summary>
    public const int Volume = 100;
    public const bool SoundOn = true;
}
