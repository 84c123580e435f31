using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using p5rpc.lib.interfaces;
namespace p5r.accessibility.Native;

// Work that needs the game's own scripting. It is queued and run in order on a background thread of its own.
internal static class Flow
{
    private static IFlowCaller _caller;
    // Carries out the queued jobs one at a time, strictly in order.
    private static Thread _worker;
    // Every queued job, including the one that is running, so a job asked for while another runs waits its turn.
    private static int _pending;

    internal static void Initialise(IFlowCaller caller)
    {
        _caller = caller;
        _worker = new Thread(Run) { IsBackground = true, Name = "P5RAccess.Flow" };
        _worker.Start();
    }

    /// <summary>
    /// Until Initialise has run, every job is refused.
    /// </summary>
    internal static bool TryPost(Action<IFlowCaller> job) => _caller != null && Add(job);

    private static bool Add(Action<IFlowCaller> job)
    {
        // The count goes up before the job is queued, so IsIdle never reads zero while a job
        // waits. It comes down again if the queue refuses the job.
        Interlocked.Increment(ref _pending);
        if (_jobs.TryAdd(job)) return true;
        Interlocked.Decrement(ref _pending);
        return false;
    }

    // Queues a job only when nothing else is queued or running. It is marked quiet, as TryPostQuiet does.
    internal static bool TryPostIfIdle(Action<IFlowCaller> job)
    {
        if (_caller == null || Volatile.Read(ref _pending) != 0) return false;
        // The quiet mark is keyed on this delegate instance and lasts as long as the delegate
        // does.
        _quiet.AddOrUpdate(job, Quiet);
        return Add(job);
    }

    internal static bool IsIdle => Volatile.Read(ref _pending) == 0;

    // A job that says nothing when the game's scripts are not ready for it.
    internal static bool TryPostQuiet(Action<IFlowCaller> job)
    {
        if (_caller == null) return false;
        _quiet.AddOrUpdate(job, Quiet);
        return Add(job);
    }

    // A short pause after each job before the next one may start.
    internal static void Settle() => Thread.Sleep(3);

    /// <summary>
    /// At most 8 jobs wait. TryAdd does not block, so a job posted to a full queue is refused and
    /// TryPost returns false.
    /// </summary>
    private static readonly BlockingCollection<Action<IFlowCaller>> _jobs = new(8);
    // Jobs that stay silent when the scripts are not ready.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Action<IFlowCaller>, object> _quiet = new();
    private static readonly object Quiet = new();

    private static void Run()
    {
        foreach (var job in _jobs.GetConsumingEnumerable())
        {
            try
            {
                // A job runs only once the game reports that its scripting is ready. Otherwise the player is told,
                // unless the job is quiet.
                if (_caller.Ready()) job(_caller);
                else if (!_quiet.TryGetValue(job, out _)) Speech.SayAsync("Game scripts are not ready yet.", interrupt: true);
            }
            catch (Exception ex)
            {
                // Only the first three stack lines are kept, joined on one log line.
                var where = string.Join(" | ", (ex.StackTrace ?? "").Split('\n').Take(3).Select(l => l.Trim()));
                Utils.LogError($"[Flow] job failed: {ex.GetType().Name}: {ex.Message} — {where}");
            }
            finally
            {
                Settle();
                // The count drops only after the pause, and also after a failed job. The running
                // job therefore still counts as pending until then.
                Interlocked.Decrement(ref _pending);
            }
        }
    }
}
