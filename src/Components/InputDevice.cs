namespace p5r.accessibility.Components;

/// <summary>The device tabs of the game's key config, in their order on screen.</summary>
internal enum InputDevice
{
    Keyboard,
    Mouse,
}
