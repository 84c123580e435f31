namespace p5r.accessibility.Components;

/// <summary>
/// The picture puzzle's reader. Its speech is PicturePuzzleRules (Line, PanelRows, Murals), which
/// wants a <see cref="PicturePuzzleRules.Board"/> each look; nothing in src locates the puzzle's
/// task, block or the offsets of the board's fields, so this reads nothing yet.
/// </summary>
internal sealed class PicturePuzzle
{
    internal PicturePuzzle() { }
}
