namespace p5r.accessibility.Template.Configuration;

/// <summary>
/// Finds the mod's configurations in its config folder: index 0 is Config, in Config.json.
/// </summary>
public class Configurator
{
    private readonly object[] _configurations;

    public Configurator(string configDirectory)
    {
        _configurations = new p5r.accessibility.Configuration.ConfiguratorMixin().MakeConfigurations(configDirectory);
    }

    public TType GetConfiguration<TType>(int index) => (TType)_configurations[index];
}

/// <summary>Makes the configurations a Configurator hands out.</summary>
public class ConfiguratorMixinBase
{
    public virtual object[] MakeConfigurations(string configFolder)
        => [p5r.accessibility.Configuration.Config.FromFile(Path.Combine(configFolder, "Config.json"))];
}
