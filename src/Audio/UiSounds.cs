namespace p5r.accessibility.Audio;

// Mod UI sounds, each a one-shot on NavAudio's mixer, separate from the game's own.
internal static class UiSounds
{
    /// <summary>
    /// Null when the file fails to load or is empty, so every use must check. Gains differ per
    /// sound.
    /// </summary>
    internal static readonly OneShot? Category = OneShot.Load("categoryFlip.wav", 0.2f, ModSound.Category);
    internal static readonly OneShot? Item = OneShot.Load("categoryItem.wav", 0.45f, ModSound.Item);
    internal static readonly OneShot? TurnCue = OneShot.Load("thirdEyeSwitch.wav", 1.0f, ModSound.TurnCue);
    internal static readonly OneShot? Arrival = OneShot.Load("beaconReach.wav", 0.7f, ModSound.Arrival);
    internal static readonly OneShot? Edge = OneShot.Load("listEdge.wav", 0.5f, ModSound.ListEnd);
}
