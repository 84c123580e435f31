using p5r.accessibility.Components.Battle;
using p5r.accessibility.Input;
using System.Collections.Generic;
using p5r.accessibility.Audio;

namespace p5r.accessibility.Components;

/// <summary>
/// Walks the rows of the panel that last claimed it: I and K step the rows, J and L step a row's
/// items. A step that meets an edge plays the edge sound before the line is spoken.
/// </summary>
internal static class MenuPanel
{
    private static object? _owner;
    private static bool _yields;
    private static bool _registered;
    private static readonly PanelCursor Cursor = new();
    private static readonly object Lock = new();

    internal static void Init()
    {
        // Registering twice would bind each key a second time, so later calls return here.
        if (_registered)
        {
            return;
        }
        _registered = true;

        // Arguments run left to right, so Move fills e before e is passed to Say as the edge flag;
        // the other three keys rely on the same order.
        Hotkeys.Register("panel row up", 'I', () => Say(Cursor.Move(-1, out bool e), e), false, false, Hotkeys.KeyMode.Field);
        Hotkeys.Register("panel row down", 'K', () => Say(Cursor.Move(1, out bool e), e), false, false, Hotkeys.KeyMode.Field);
        Hotkeys.Register("panel item left", 'J', () => Say(Cursor.Step(-1, out bool e), e), false, false, Hotkeys.KeyMode.Field);
        Hotkeys.Register("panel item right", 'L', () => Say(Cursor.Step(1, out bool e), e), false, false, Hotkeys.KeyMode.Field);
    }

    private static void Say(string? line, bool edge)
    {
        // A null line plays neither the edge sound nor speech.
        if (line == null)
        {
            return;
        }
        if (edge)
        {
            UiSounds.Edge?.Play();
        }
        Speech.SayAsync(line, true);
    }

    /// <summary>Claims the walk for <paramref name="owner"/>'s rows.
    /// <c>rowsOnly</c> owners walk the rows only, not a row's items.</summary>
    internal static void Set(object owner, string key, List<PanelCursor.Row> rows, int? row = null, bool rowsOnly = false)
    {
        lock (Lock)
        {
            // Set claims the walk even from another holder and never yields, so HeldByAnother
            // reports it to every other owner.
            _owner = owner;
            _yields = false;
            Cursor.Set(key, rows, row, rowsOnly: rowsOnly);
        }
    }

    /// <summary>Takes the walk only when it is free or already held by <paramref name="owner"/>;
    /// a claim taken here yields, so <see cref="HeldByAnother"/> does not count it.</summary>
    internal static bool TrySet(object owner, string key, List<PanelCursor.Row> rows, int? row = null, bool quietEdges = false)
    {
        lock (Lock)
        {
            // Owners are compared by reference, so a different object of the same panel counts as
            // another owner.
            if (_owner != null && _owner != owner)
            {
                return false;
            }
            _owner = owner;
            _yields = true;
            Cursor.Set(key, rows, row, quietEdges: quietEdges);
            return true;
        }
    }

    /// <summary>Whether <paramref name="owner"/> holds the keys.</summary>
    internal static bool Owns(object owner)
    {
        lock (Lock)
        {
            return _owner == owner;
        }
    }

    /// <summary>Whether another owner holds the walk without yielding it.</summary>
    internal static bool HeldByAnother(object owner)
    {
        lock (Lock)
        {
            return _owner != null && _owner != owner && !_yields;
        }
    }

    /// <summary>Whether any panel holds the walk.</summary>
    internal static bool Offered
    {
        get { lock (Lock) { return _owner != null; } }
    }

    internal static void Clear(object owner)
    {
        lock (Lock)
        {
            // A clear from anyone but the current holder does nothing, so a panel closing late
            // cannot drop a newer panel's rows.
            if (_owner != owner)
            {
                return;
            }
            _owner = null;
            _yields = false;
            Cursor.Clear();
        }
    }
}
