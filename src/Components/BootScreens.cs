/*
 * A background poll reads the logo-drawing task's state word every 40 milliseconds while the game
 * has focus, and speaks when the state changes to one of three values. The warning text is spoken
 * every time its state is reached. The mask scene and the studio logo are spoken only when
 * Looks.Take grants their keys. If the task cannot be found or read, the remembered state is
 * reset, so the task's next appearance counts as a change.
 */
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Speaks the screens shown before the main menu: the photosensitivity warning, the mask scene and
/// the studio logo. It follows the logo task's state and speaks each screen as its state is reached;
/// the mask scene and the logo are described once.
/// </summary>
internal class BootScreens
{
    private const string TaskName = "LOGO_DRAW";
    private const int LogoFunction = 0x137CFC0;
    /// <summary>
    /// Values of the state word at offset 0x4 of the task's work area. Other states are only
    /// logged.
    /// </summary>
    private const int StateWarning = 7;
    private const int StateMaskFalls = 14;
    private const int StateStudioLogo = 18;

    // The warning screen's text.
    private const string Warning =
        "Warning. This game will feature flashing screens and bright effects. In very rare cases, "
        + "some people may experience temporary muscle cramps, loss of consciousness, or other symptoms "
        + "from watching strong light stimuli, flashing lights, or the TV screen. If you have "
        + "experienced any of these symptoms in the past, please be sure to consult your doctor "
        + "before playing this game. Also, if you experience any of these symptoms while playing, "
        + "stop playing immediately and seek medical attention.";

    private const string MaskFalls =
        "A white mask drops through the dark onto the shadow of a young man in a long coat. He leaps away, "
        + "the view dives between towers of lit windows, and the windows light up to spell ATLUS, in blue and red.";

    private const string StudioLogo = "P-Studio: a black ribbon shape on a white card.";

    private readonly Thread _thread;

    internal BootScreens()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.BootScreens" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // Starts at -1 so the first readable state counts as a change.
        int lastState = -1;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) { continue; }

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, LogoFunction));
                int state = 0;
                if (work == 0 || !Utils.TryReadRaw(work + 0x4, &state, 4)) { lastState = -1; continue; }
                // Only a change is acted on, so a screen is spoken once each time its state is
                // entered, not on every tick.
                if (state == lastState) { continue; }
                lastState = state;

                Utils.LogDebug($"[Boot] logo state -> {state}");
                if (state == StateWarning) { Speech.SayAsync(Warning); }
                else if (state == StateMaskFalls)
                {
                    if (Looks.Take("boot.mask")) { Speech.SayAsync(MaskFalls); }
                }
                else if (state == StateStudioLogo && Looks.Take("boot.studio"))
                {
                    Speech.SayEventAsync(StudioLogo);
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("[Boot] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                // After an exception the loop waits a second before polling again, so a repeating
                // failure is logged about once a second.
                Thread.Sleep(1000);
            }
        }
    }
}
