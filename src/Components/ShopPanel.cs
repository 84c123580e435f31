using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The plumbing two shop panels share: the screen's own main instruction line as a heading row,
/// and a hold/withdraw claim on <see cref="MenuPanel"/>.
/// </summary>
internal static class ShopPanel
{
    /// <summary>A row of menu entries.</summary>
    internal static PanelCursor.Row Items(params string[] items) => VelvetData.Row(items);

    /// <summary>The screen's main instruction line as a heading row, or null when it's blank.</summary>
    internal static PanelCursor.Row? Text(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null :
        new PanelCursor.Row(text.Length > 0 && ".!?".Contains(text[^1]) ? text : text + ".", [text]);

    /// <summary>The present rows, in order.</summary>
    internal static List<PanelCursor.Row> Rows(params PanelCursor.Row?[] rows) =>
        rows.Where(r => r != null).Select(r => r!.Value).ToList();

    /// <summary>
    /// A shop panel's claim on <see cref="MenuPanel"/>: left alone while another panel holds it,
    /// rebuilt only when <see cref="Show"/> hands it a new key, and withdrawn when there are no rows.
    /// </summary>
    internal sealed class Offer
    {
        private string _key = "";

        /// <summary>Holds this panel's rows while <paramref name="build"/> has some; withdraws
        /// them when it has none.</summary>
        internal void Show(string key, Func<List<PanelCursor.Row>> build)
        {
            // Another panel's hold wins. The same key while we still own it means these rows are
            // already up, so build isn't run again.
            if (MenuPanel.HeldByAnother(this) || (key == _key && MenuPanel.Owns(this))) return;
            var rows = build();
            if (rows.Count == 0) { Withdraw(); return; }
            MenuPanel.Set(this, key, rows);
            // The key is recorded only after Set, so a build with no rows never leaves a key
            // behind.
            _key = key;
        }

        internal void Withdraw()
        {
            // An empty key means nothing of ours is set since the last withdraw, so there is
            // nothing to clear.
            if (_key.Length == 0) return;
            MenuPanel.Clear(this);
            _key = "";
        }
    }
}
