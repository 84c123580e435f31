// Stand-in for the Reloaded hooks library's controller (Reloaded.Hooks.ReloadedII.Interfaces):
// with no game code here nothing is patched. Each hook is kept by the address it was made for, so
// a run or test can call its detour as the game would. Its OriginalFunction, for a function in the
// blank game image, stands for game code that is not here and does nothing; for one outside it (a
// stand-in DLL's export, such as XInputGetState) it calls that function.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace ModHost;

public sealed class Hooks : Reloaded.Hooks.ReloadedII.Interfaces.IReloadedHooks
{
    /// <summary>Every hook made, by the address of the function it hooks.</summary>
    public static readonly ConcurrentDictionary<long, object> Made = new();

    public IHook<TFunction> CreateHook<TFunction>(TFunction function, long functionAddress, int minHookLength = -1)
    {
        var hook = new Hook<TFunction>(function, functionAddress);
        Made[functionAddress] = hook;
        return hook;
    }

    /// <summary>The detour hooked at an address, for a test to call as the game would.</summary>
    public static TFunction Detour<TFunction>(long address) => ((Hook<TFunction>)Made[address]).Function;
}

public sealed class Hook<TFunction>(TFunction function, long address) : IHook<TFunction>
{
    /// <summary>The mod's detour.</summary>
    public TFunction Function { get; } = function;

    public bool IsActive { get; private set; }

    /// <summary>Inside the blank game image (kernel32.c: 0x140000000, 0x3000000 bytes), takes the
    /// delegate's parameters and returns its return type's default; outside it, the native function there.</summary>
    public TFunction OriginalFunction { get; } = address is >= 0x140000000 and < 0x143000000
        ? DoNothing() : Marshal.GetDelegateForFunctionPointer<TFunction>((nint)address);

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
