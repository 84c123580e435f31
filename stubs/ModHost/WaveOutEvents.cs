// The host's half of the winmm stand-in (stubs/native/winmm.c): a wave-out device opened with an
// event is to set that event as each buffer is done. A .NET event handle can only be set from
// .NET, so the host hands the stand-in this function to do it.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ModHost;

public static unsafe class WaveOutEvents
{
    /// <summary>A wrapper for each handle set so far; it does not own the handle.</summary>
    private static readonly ConcurrentDictionary<nint, EventWaitHandle> _events = new();

    [DllImport("winmm.dll")]
    private static extern void standin_set_event_signal(delegate* unmanaged<nint, void> set);

    public static void Connect() => standin_set_event_signal(&Set);

    [UnmanagedCallersOnly]
    private static void Set(nint handle)
    {
        try { _events.GetOrAdd(handle, Wrap).Set(); }
        catch (Exception) { } // an event already closed is not set
    }

    private static EventWaitHandle Wrap(nint handle)
    {
        var e = new EventWaitHandle(false, EventResetMode.AutoReset);
        e.SafeWaitHandle.Dispose();
        e.SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: false);
        return e;
    }
}
