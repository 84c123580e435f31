using System.Numerics;
using System.Text.Json;
using p5r.accessibility.Components.Alert;
using p5r.accessibility.Components.AreaPicker;
using p5r.accessibility.Components.Calibrate;
using p5r.accessibility.Components.Collision;
using p5r.accessibility.Components.Command;
using p5r.accessibility.Components.Compass;
using p5r.accessibility.Native;
using p5r.accessibility.Native.Assets;
using p5r.accessibility.Native.Cameras;
using p5r.accessibility.Native.Doors;
using p5r.accessibility.Native.Events;
using p5r.accessibility.Native.Fields;
using p5r.accessibility.Native.HitRecords;
using p5r.accessibility.Native.Ptr;
using p5r.accessibility.Native.World;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    internal enum CameraLock { Keep, Lock };

    #region what-changed narration

    /// <summary>
    /// The kinds of thing the what-changed narration sorts what it reports into.
    /// </summary>
    private enum Cat
    {
        Places, Actions, Shadows, Treasures, Npcs, Doors, Interactables,
        Exits, Unexplored, Marks, Stairs, Hiding, Items, Room, Palace, Hazards, Puzzle
    }

    #endregion
}
