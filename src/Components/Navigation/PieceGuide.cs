using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Morgana's Voice during Collector Mementos, tier one: "now, this
/// piece". Picross walls are uniform grey, the last mist takes a
/// piece with it, and whether you are standing in an unexplored one
/// was only ever a question a player could answer by already knowing
/// the answer. Said once on entering a piece, and nothing else: the
/// announcement names the piece under the player and never volunteers
/// the others, which would be the map.
///
/// Read from the map's bit field rather than the WMAP clear flags.
/// </summary>
internal sealed class PieceGuide
{
    // 150 cm, half a cell: a player tours a piece wall to wall or down
    // the middle, and reads pressed against the seam as being in two.
    private const float InsideCm = 150f;
    private string _floor = "";
    private int _piece = -1;

    internal void Tick(WalkMap map, int major, int minor)
    {
        var data = MementosFloor.For(major, minor);
        if (data is null) return;

        if (data.FloorKey != _floor)
        {
            // A fresh floor says its own name on the loader's edge,
            // and the first piece under the player is then silence.
            _floor = data.FloorKey;
            _piece = -1;
        }
        if (!Field.TryGetDungeonPosition(out var x, out _, out var z)) return;

        // The lookup takes the half-width less InsideCm, so standing within 150 cm of a piece's
        // edge can match no piece at all rather than a neighbour.
        var now = MementosFloor.PieceAt(data.Pieces, data.Half - InsideCm, x, z);
        // A seam, an unexplored piece or the same piece leaves _piece untouched, so stepping back
        // into the last spoken piece says nothing.
        if (now < 0 || now == _piece || !data.Explored.Contains(now)) return;
        // Recorded before the enabled and guiding checks, so a piece entered while silenced is
        // never spoken later.
        _piece = now;

        if (!RoomGuide.Enabled || FieldNavigator.Guiding || FieldNavigator.AutoWalking) return;
        Speech.SayEventAsync(MementosFloor.PieceLine(map, data, now, false));
    }
}
