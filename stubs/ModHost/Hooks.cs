// Stand-in for the Reloaded hooks library's controller (Reloaded.Hooks.ReloadedII.Interfaces):
// with no game code here nothing is patched. Each hook is kept by the address it was made for, so
// a run or test can call its detour as the game would; its OriginalFunction stands for the game's
// function, which is not here, and does nothing.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Reloaded.Hooks.Definitions;

namespace ModHost;

public sealed class Hooks : Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks
{
    /// <summary>Every hook made, by the address of the function it hooks.</summary>
    public static readonly ConcurrentDictionary<long, object> Made = new();

    public IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress, int minHookLength = -1)
    {
        var hook = new Hook<TFunction>(function);
        Made[functionAddress] = hook;
        return hook;
    }

    /// <summary>The detour hooked at an address, for a test to call as the game would.</summary>
    public static TFunction Detour<TFunction>(long address) => ((Hook<TFunction>)Made[address]).Function;
}

public sealed class Hook<TFunction>(TFunction function) : IHook<TFunction>
{
    /// <summary>The mod's detour.</summary>
    public TFunction Function { get; } = function;

    public bool IsActive { get; private set; }

    /// <summary>Takes the delegate's parameters and returns its return type's default.</summary>
    public TFunction OriginalFunction { get; } = DoNothing();

    public IHook<TFunction> Activate()
    {
        IsActive = true;
        return this;
    }

    private static TFunction DoNothing()
    {
        var invoke = typeof(TFunction).GetMethod("Invoke")!;
        var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        return Expression.Lambda<TFunction>(Expression.Default(invoke.ReturnType), parameters).Compile();
    }
}
