namespace p5r.accessibility.Components.Battle;

/// <summary>
/// The cursor a panel's up/down keys drive, and the list those keys move over.
/// The list is replaced as it is re-read; the cursor stays where the keys put it.
/// </summary>
internal sealed class PanelCursor
{
    /// <summary>
    /// Every member reads and writes the cursor under this lock, so a re-read list and a key press
    /// never see half an update.
    /// </summary>
    private readonly object _lock = new();
    private string _key = "";
    private List<Row> _rows = [];
    private int _row;
    private int _item = -1;
    private bool _quiet;
    private bool _rowsOnly;

    internal readonly record struct Row(string Text, IReadOnlyList<string> Items)
    {
        internal Row(string text, params string[] items) : this(text, (IReadOnlyList<string>)items) { }
    }

    /// <summary>
    /// Adopt the list a reading produced. A new key starts at the top; a given row
    /// moves the cursor there. Returns whether the panel has just opened.
    /// </summary>
    internal bool Set(string key, List<Row> rows, int? row = null, bool quietEdges = false, bool rowsOnly = false)
    {
        lock (_lock)
        {
            // Only a changed key counts as opening. The same key with new rows keeps the cursor.
            var opening = key != _key;
            _key = key;
            _rows = rows;
            _quiet = quietEdges;
            _rowsOnly = rowsOnly;
            if (opening)
            {
                _row = 0;
                _item = -1;
            }
            // An explicit row overrides both the kept position and the reset.
            if (row is { } r)
            {
                _row = r;
                _item = -1;
            }
            // Keeps the cursor inside a list that came back shorter. An empty list gives 0, which
            // the readers guard by checking Count.
            _row = Math.Clamp(_row, 0, Math.Max(0, _rows.Count - 1));
            return opening;
        }
    }

    internal void Clear()
    {
        lock (_lock)
        {
            _key = "";
            _rows = [];
            _row = 0;
            _item = -1;
            _quiet = false;
            _rowsOnly = false;
        }
    }

    internal bool Open { get { lock (_lock) { return _rows.Count > 0; } } }

    /// <summary>The highlighted row's own text.</summary>
    internal string? Current()
    {
        lock (_lock) { return _rows.Count > 0 ? _rows[_row].Text : null; }
    }

    /// <summary>
    /// Move the cursor and return the new row's text. At an end of the list the cursor
    /// stays put and the text is still returned, so the player hears the wall.
    /// </summary>
    internal string? Move(int delta, out bool edge)
    {
        lock (_lock)
        {
            edge = false;
            if (_rows.Count == 0) { return null; }
            var before = _row;
            // An edge is reported only when the clamp held the cursor still and edges are not
            // quiet, such as row 0 with delta -1.
            _row = Math.Clamp(_row + delta, 0, _rows.Count - 1);
            edge = before == _row && !_quiet;
            // Moving rows resets the value, so the next Step starts at the first one.
            _item = -1;
            return _rows[_row].Text;
        }
    }

    /// <summary>
    /// Step over the highlighted row's own values. The first step takes the first value.
    /// The row's text when it has no values; null when there are no rows or only rows move.
    /// </summary>
    internal string? Step(int delta, out bool edge)
    {
        lock (_lock)
        {
            edge = false;
            if (_rows.Count == 0 || _rowsOnly) { return null; }
            var items = _rows[_row].Items;
            if (items.Count == 0) { return _rows[_row].Text; }
            var before = _item;
            // -1 means no value is chosen yet. The first Step lands on 0 whatever the delta, and
            // is never an edge.
            _item = _item < 0 ? 0 : Math.Clamp(_item + delta, 0, items.Count - 1);
            edge = before >= 0 && before == _item && !_quiet;
            return items[_item];
        }
    }
}
