namespace p5r.accessibility.Components;

/// <summary>
/// The synopsis behind the camp System submenu's Story row ("Read a Synopsis"). Nothing in src
/// locates the synopsis screen (task, page, cursor or where its text comes from), so this has no
/// reader yet.
/// </summary>
internal sealed class CampStory
{
    internal CampStory() { }
}
