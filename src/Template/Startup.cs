/*
 * Serves as the entry point the mod loader calls. StartEx gathers the loader, mod config, logger
 * and hooks, loads the user configuration, and builds the Mod with them in a ModContext. Each
 * later lifecycle call and each configuration change is passed on to that Mod.
 */
using Reloaded.Hooks.ReloadedII.Interfaces;
using Reloaded.Mod.Interfaces;
using Reloaded.Mod.Interfaces.Internal;
using p5r.accessibility.Configuration;
using p5r.accessibility.Template.Configuration;
using IReloadedHooks = Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks;

namespace p5r.accessibility.Template;

public class Startup : IMod
{
    private ILogger _logger;
    private IModLoader _modLoader;
    private Config _configuration;
    private IReloadedHooks? _hooks;
    private IModConfig _modConfig;

    public void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig)
    {
        _modLoader = (IModLoader)loaderApi;
        _modConfig = (IModConfig)modConfig;
        _logger = (ILogger)((IModLoaderV1)_modLoader).GetLogger();

        var controller = ((IModLoaderV1)_modLoader).GetController<IReloadedHooks>();
        // If there is no controller, or it yields no target, _hooks stays null and the Mod
        // receives a null Hooks.
        controller?.TryGetTarget(out _hooks);

        var configurator = new Configurator(((IModLoaderV3)_modLoader).GetModConfigDirectory(((IModConfigV1)_modConfig).ModId));

        _configuration = configurator.GetConfiguration<Config>(0);
        // The handler is attached before the Mod is built, so an update raised before then reaches
        // the default Mod from the field initializer.
        _configuration.ConfigurationUpdated += OnConfigurationUpdated;

        _mod = new Mod(new ModContext
        {
            Logger = _logger,
            Hooks = _hooks,
            ModLoader = _modLoader,
            ModConfig = _modConfig,
            Owner = this,
            Configuration = _configuration
        });
    }

    private void OnConfigurationUpdated(IConfigurable obj)
    {
        // Stores the new configuration instance and then hands it to the Mod.
        _configuration = (Config)obj;
        _mod.ConfigurationUpdated(_configuration);
    }

    public void Suspend() => _mod.Suspend();

    public void Resume() => _mod.Resume();

    public void Unload() => _mod.Unload();

    public bool CanUnload() => _mod.CanUnload();

    public bool CanSuspend() => _mod.CanSuspend();

    /// <summary>
    /// Each read returns a new delegate that looks up _mod only when invoked, so it reaches
    /// whichever Mod is current at that time.
    /// </summary>
    public Action Disposing => () => _mod.Disposing();

    /// <summary>
    /// Starts as a Mod with no context, and StartEx replaces it.
    /// </summary>
    private ModBase _mod = new Mod();
}
