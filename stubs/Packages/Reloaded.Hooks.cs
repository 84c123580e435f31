// Stand-in for the Reloaded.Hooks.Definitions and Reloaded.Hooks.ReloadedII.Interfaces packages
// (function hooking), written from the mod's calls: only the members DialogueReader, FieldMap and
// InputBlock use. The hooking itself is done by whoever implements IReloadedHooks (the host).
namespace Reloaded.Hooks.Definitions
{
    public interface IHook<TFunction>
    {
        /// <summary>Calls the game's own function, bypassing the hook.</summary>
        TFunction OriginalFunction { get; }

        IHook<TFunction> Activate();
    }

    public interface IReloadedHooks
    {
        IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress, int minHookLength = -1);
    }
}

namespace Reloaded.Hooks.Definitions.X64
{
    public enum CallingConventions
    {
        Microsoft
    }

    /// <summary>Names the native calling convention of a hooked function's delegate.</summary>
    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class FunctionAttribute : Attribute
    {
        public FunctionAttribute(CallingConventions convention) => Convention = convention;

        public CallingConventions Convention { get; }
    }
}

namespace Reloaded.Hooks.ReloadedII.Interfaces
{
    /// <summary>The hooks service as Reloaded-II hands it to mods.</summary>
    public interface IReloadedHooks : Reloaded.Hooks.Definitions.IReloadedHooks { }
}
