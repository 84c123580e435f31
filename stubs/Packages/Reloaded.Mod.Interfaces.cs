// Stand-in for the Reloaded.Mod.Interfaces package (Reloaded-II's mod API), written from the mod's
// calls: only the members Startup, ModContext and Mod use.
namespace Reloaded.Mod.Interfaces.Internal
{
    public interface ILoggerV1
    {
        void WriteLine(string message);
    }

    public interface IModConfigV1
    {
        string ModId { get; }
    }

    public interface IModLoaderV1
    {
        ILoggerV1 GetLogger();

        /// <summary>The controller another mod published under T, or null when none is.</summary>
        WeakReference<T>? GetController<T>() where T : class;
    }

    public interface IModLoaderV3 : IModLoaderV1
    {
        string GetModConfigDirectory(string modId);
    }

    public interface IModV1
    {
        void StartEx(IModLoaderV1 loaderApi, IModConfigV1 modConfig);
        void Suspend();
        void Resume();
        void Unload();
        bool CanUnload();
        bool CanSuspend();
        Action Disposing { get; }
    }
}

namespace Reloaded.Mod.Interfaces
{
    using Reloaded.Mod.Interfaces.Internal;

    public interface ILogger : ILoggerV1 { }

    public interface IModConfig : IModConfigV1 { }

    public interface IModLoader : IModLoaderV3
    {
        string GetDirectoryForModId(string modId);
    }

    public interface IMod : IModV1 { }

    /// <summary>A configuration object the loader can hand back to its mod when it changes.</summary>
    public interface IConfigurable { }
}
