/*
 * Carries the loader, hooks, logger, configuration, mod config and owning mod into the Mod's
 * constructor as one object. Startup fills every property, and Hooks may be null.
 */
using Reloaded.Hooks.ReloadedII.Interfaces;
using Reloaded.Mod.Interfaces;
using p5r.accessibility.Configuration;
using IReloadedHooks = Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks;

namespace p5r.accessibility.Template
{
    public class ModContext
    {
        public IModLoader ModLoader { get; set; }

        public IReloadedHooks Hooks { get; set; }

        public ILogger Logger { get; set; }

        public Config Configuration { get; set; }

        public IModConfig ModConfig { get; set; }

        public IMod Owner { get; set; }
    }
}
