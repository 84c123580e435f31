namespace p5r.accessibility.Components;

/// <summary>
/// The vault switches (src names only the "Vault Wall" interactable). Nothing in src locates the
/// field, the switch models or their states, so this has no reader yet.
/// </summary>
internal sealed class VaultSwitches
{
    internal VaultSwitches() { }
}
