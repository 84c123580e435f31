/*
 * Gives the mod do-nothing defaults for the loader's lifecycle calls: it reports that it cannot be
 * suspended or unloaded, and it ignores suspend, resume, unload, disposal and configuration
 * updates unless a subclass overrides them.
 */
using Reloaded.Mod.Interfaces;
using p5r.accessibility.Configuration;
using IReloadedHooks = Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks;

namespace p5r.accessibility.Template;

public class ModBase
{
    public virtual bool CanSuspend() => false;

    public virtual bool CanUnload() => false;

    public virtual void Suspend() { }

    public virtual void Unload() { }

    public virtual void Disposing() { }

    public virtual void Resume() { }

    public virtual void ConfigurationUpdated(Config configuration) { }
}
