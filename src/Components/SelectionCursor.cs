/*
 * Speaks the highlighted choice using a background thread that polls every 30 ms. It watches the
 * context block in ActiveContext, which is set elsewhere, and reads a signed 16-bit highlight
 * index at CursorOffset. When that index changes, it maps the index onto Options after dropping
 * the disabled ones. The first highlight of a list is queued as event speech, and later moves
 * interrupt. Options, ChoiceOpen and ActiveContext are static state shared with other code. A
 * negative highlight seen after a real one is taken as the list closing, which clears that state.
 */
namespace p5r.accessibility.Components;

/// <summary>
/// Speaks the highlighted option of the open choice list. The highlighted
/// line is read from the list's context block; the options themselves are
/// filled in elsewhere.
/// </summary>
internal class SelectionCursor
{
    /// <summary>
    /// Page is passed to DialogueReader.ReadText to re-read the option against the live context.
    /// </summary>
    internal readonly record struct Choice(string Text, nint Page);

    /// <summary>
    /// The current list's options, in the game's own order.
    /// </summary>
    internal static Choice[] Options = [];

    /// <summary>
    /// Offset of the highlight index; a negative value means nothing is highlighted.
    /// </summary>
    private const int CursorOffset = 0x82;

    private readonly System.Threading.Thread _thread;

    /// <summary>
    /// Lets a new context block be detected so per-list state is reset.
    /// </summary>
    private nint _lastContext;

    /// <summary>
    /// Whether a choice list is open with a highlighted line.
    /// </summary>
    internal static volatile bool ChoiceOpen;
    internal static long ConfirmedAt;

    /// <summary>The open choice list's context block, 0 when none.</summary>
    internal static nint ActiveContext;

    /// <summary>
    /// The list only counts as closed after this context has shown a highlight, so a list that
    /// opens with -1 is not cleared at once.
    /// </summary>
    private bool _sawHighlight;
    /// <summary>
    /// -1 means nothing spoken yet for this list, which marks the next highlight as the first.
    /// </summary>
    private int _lastIndex = -1;

    internal SelectionCursor()
    {
        _thread = new System.Threading.Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.SelectionCursor",
        };
        _thread.Start();
        Utils.Log("[Cursor] Selection-cursor watcher started.");
    }

    private unsafe void Poll()
    {
        while (true)
        {
            System.Threading.Thread.Sleep(30);

            try
            {
                if (!Utils.GameHasFocus())
                {
                    continue;
                }

                nint context = GetActiveContext();
                if (context == 0)
                {
                    // Options is left as it is here; only a negative highlight clears it.
                    _lastContext = 0;
                    _lastIndex = -1;
                    ChoiceOpen = false;
                    continue;
                }

                if (context != _lastContext)
                {
                    _lastContext = context;
                    _lastIndex = -1;
                    _sawHighlight = false;
                }

                short highlight = -1;
                // A failed read skips this tick and changes no state.
                if (!Utils.TryReadRaw(context + CursorOffset, &highlight, 2))
                {
                    continue;
                }

                // No highlighted line: the list has closed.
                if (highlight < 0)
                {
                    if (_sawHighlight)
                    {
                        _sawHighlight = false;
                        ChoiceOpen = false;
                        _lastIndex = -1;
                        ActiveContext = 0;
                        Options = [];
                    }

                    continue;
                }

                _sawHighlight = true;
                ChoiceOpen = true;
                if (highlight == _lastIndex)
                {
                    continue;
                }

                bool first = _lastIndex < 0;
                _lastIndex = highlight;

                // Works on a snapshot, since other code can replace the array between reads.
                var options = Options;
                if (options.Length == 0)
                {
                    continue;
                }

                // Disabled choices drop out of the numbering.
                uint disabled = 0;
                // Bit i set means option i is disabled. With mask 0b010 and three options, options
                // 0 and 2 remain, so highlight 1 speaks option 2.
                Utils.TryReadRaw(context + 0x78, &disabled, 4);
                var enabled = new System.Collections.Generic.List<Choice>(options.Length);
                for (int i = 0; i < options.Length; i++)
                {
                    if ((disabled >> i & 1) == 0)
                    {
                        enabled.Add(options[i]);
                    }
                }

                // If every option looks disabled, the full list is used instead.
                if (enabled.Count == 0)
                {
                    enabled.AddRange(options);
                }

                // _lastIndex is already updated, so an out-of-range index is not retried until the
                // highlight moves.
                if (highlight >= enabled.Count)
                {
                    continue;
                }

                var chosen = enabled[highlight];
                string spoken = chosen.Text;
                // The live text replaces the stored one only when a read without context still
                // gives the stored text.
                if (DialogueReader.ReadText(chosen.Page, 0) == chosen.Text &&
                    DialogueReader.ReadText(chosen.Page, context) is { Length: > 0 } live)
                {
                    spoken = live;
                }
                if (spoken.Length == 0)
                {
                    continue;
                }

                // The first highlight waits its turn as event speech, while later moves interrupt
                // whatever is playing.
                if (first)
                {
                    Speech.SayEventAsync(spoken);
                }
                else
                {
                    Speech.SayAsync(spoken, interrupt: true);
                }

                if (spoken != chosen.Text)
                {
                    Utils.Log($"[Cursor] option filled from its context: '{chosen.Text}' -> '{spoken}'");
                }
            }
            catch (System.Exception ex)
            {
                Utils.LogError("[Cursor] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    private static nint GetActiveContext() => ActiveContext;
}
