namespace p5r.accessibility.Components;

/// <summary>
/// The Velvet Room's menus beside fusion and the Compendium (those are FusionScreens'). Nothing in
/// src locates the room's command list (task, cursor or rows), so this has no reader yet.
/// </summary>
internal sealed class VelvetMenus
{
    internal VelvetMenus() { }
}
