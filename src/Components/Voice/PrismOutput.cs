using System.Runtime.InteropServices;
using System.Text;

namespace p5r.accessibility.Components.Voice;

/// <summary>
/// Speech and braille output through the screen-reader library shipped in the mod's folder
/// (prism.dll). The library speaks through the running screen reader, or, when none runs and the
/// Windows voice is allowed, through a Windows voice. Until Open succeeds every call is silent.
/// </summary>
internal static unsafe class PrismOutput
{
    private const string LibraryFile = "prism.dll";

    private static delegate* unmanaged<int, int> _init;
    private static delegate* unmanaged<byte*, int, int> _output;
    private static delegate* unmanaged<byte*, int> _braille;
    private static delegate* unmanaged<int> _stop;
    private static delegate* unmanaged<int, void> _setWindowsVoice;
    private static delegate* unmanaged<byte*> _name;

    /// <summary>The output in use, or null when none was opened.</summary>
    internal static string? Using { get; private set; }

    internal static void Open(string modDir, bool windowsVoice)
    {
        try
        {
            var lib = NativeLibrary.Load(Path.Combine(modDir, LibraryFile));
            _init = (delegate* unmanaged<int, int>)NativeLibrary.GetExport(lib, "prism_init");
            _output = (delegate* unmanaged<byte*, int, int>)NativeLibrary.GetExport(lib, "prism_output");
            _braille = (delegate* unmanaged<byte*, int>)NativeLibrary.GetExport(lib, "prism_braille");
            _stop = (delegate* unmanaged<int>)NativeLibrary.GetExport(lib, "prism_stop");
            _setWindowsVoice = (delegate* unmanaged<int, void>)NativeLibrary.GetExport(lib, "prism_set_windows_voice");
            _name = (delegate* unmanaged<byte*>)NativeLibrary.GetExport(lib, "prism_name");
            if (_init(windowsVoice ? 1 : 0) == 0) { _output = null; Utils.LogError("[Speech] the screen-reader library did not start"); return; }
            Using = Marshal.PtrToStringUTF8((nint)_name());
        }
        catch (Exception ex)
        {
            _output = null;
            Utils.LogError($"[Speech] {LibraryFile} could not be opened: {ex.Message}");
        }
    }

    internal static void Output(string text, bool interrupt)
    {
        if (_output == null) return;
        fixed (byte* p = Utf8(text)) _output(p, interrupt ? 1 : 0);
    }

    internal static void Braille(string text)
    {
        if (_output == null) return;
        fixed (byte* p = Utf8(text)) _braille(p);
    }

    internal static void Stop()
    {
        if (_output != null) _stop();
    }

    internal static void SetWindowsVoice(bool on)
    {
        if (_output != null) _setWindowsVoice(on ? 1 : 0);
    }

    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");
}
