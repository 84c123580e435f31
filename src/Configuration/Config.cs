/*
 * User settings for the mod, shown with display names, descriptions and defaults through the
 * Configurable base: debug logging starts on, and the extracted game data folder starts empty.
 */
using System.ComponentModel;
using p5r.accessibility.Template.Configuration;

namespace p5r.accessibility.Configuration;

public class Config : Configurable<Config>
{
    [DisplayName("Debug Mode")]
    [Description("Logs additional information to the console that is useful for debugging.")]
    [DefaultValue(true)]
    public bool DebugEnabled { get; set; } = true;

    [DisplayName("Extracted game data folder")]
    [Description("Leave empty: the installer extracts the game files the mod reads (field placements, maps, name tables) from your own game into the mod's GameData folder. A folder set here is used instead.")]
    [DefaultValue("")]
    public string ExtractedDataRoot { get; set; } = "";
}

/// <summary>
/// An empty mixin that adds nothing to its base.
/// </summary>
public class ConfiguratorMixin : ConfiguratorMixinBase
{

}
