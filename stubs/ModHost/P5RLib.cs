// Stand-in for the p5rpc.lib mod's controller (p5rpc.lib.interfaces), as a blank game answers it:
// every flow function returns its type's default (0, 0.0) and does nothing, and the scripts are
// not ready until a test says so. A test may give a flow function a value to return. The
// sequencer raises its events when a run or test asks it to.
using System.Collections.Concurrent;
using System.Reflection;
using p5rpc.lib.interfaces;

namespace ModHost;

public sealed class P5RLib : IP5RLib
{
    public IFlowCaller FlowCaller { get; } = DispatchProxy.Create<IFlowCaller, BlankFlow>();

    public ISequencer Sequencer => Sequence;

    public Sequencer Sequence { get; } = new();
}

/// <summary>The game's flow functions with no game behind them.</summary>
public class BlankFlow : DispatchProxy
{
    /// <summary>What Ready() answers: the scripts of a blank game are not ready.</summary>
    public static volatile bool Ready;

    /// <summary>Values the flow functions named here return instead of their default.</summary>
    public static readonly ConcurrentDictionary<string, object> Answers = new();

    /// <summary>The last thousand calls made, as "NAME(arg, arg)", oldest first.</summary>
    public static readonly ConcurrentQueue<string> Calls = new();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method!.Name == nameof(IFlowCaller.Ready)) return Ready;
        Calls.Enqueue($"{method.Name}({string.Join(", ", args ?? [])})");
        while (Calls.Count > 1000) Calls.TryDequeue(out _);
        if (Answers.TryGetValue(method.Name, out var answer)) return answer;
        return method.ReturnType == typeof(void) ? null : Activator.CreateInstance(method.ReturnType);
    }
}

public sealed class Sequencer : ISequencer
{
    public event SequenceChangedEvent? SequenceChanged;
    public event EventStartedEvent? EventStarted;

    public void Raise(Sequence.SequenceInfo info) => SequenceChanged?.Invoke(info);

    public void Raise(Sequence.EventInfo info) => EventStarted?.Invoke(info);
}
