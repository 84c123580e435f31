using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// One thing on the field map that the player can be guided to. A float left at NaN means that
/// value is not known.
/// </summary>
internal sealed class FieldTarget
{
    public string Name = "";
    public int Index;
    public bool FieldHit;
    public int TextId;
    public int PromptType;
    public bool IsExit;      // a labeled exit, same rules as the enumerator
    public bool IsPlace;     // a floor row: where the map itself sits, not an item on it
    public bool IsAction;
    public bool IsDoor;      // this record is a door, whoever it belongs to
    public bool IsTalk;
    public bool IsThrough;   // a through-seat: its line runs to its far end, not its own point
    public bool IsWalkIn;
    public bool StorySpot;   // a record of a story sample
    /// <summary>
    /// Only the X half starts as NaN and PushZ starts at zero, so test PushX to see whether the
    /// pair is set. Face, File, Pair and Look work the same way.
    /// </summary>
    public float PushX = float.NaN, PushZ;
    public float FaceX = float.NaN, FaceZ;              // where you stand to aim at it
    public WarpRows.Row Warp;                            // a pair we move ourselves
    public bool OneObject;                               // one object, not a room
    /// <summary>
    /// -1 means no door.
    /// </summary>
    public int DoorId = -1;
    public float DoorNX, DoorNZ;
    public float FileX = float.NaN, FileZ;               // the door-pair file it came from
    public float PairX = float.NaN, PairY;
    public float PairZ;
    public float AnchorY = float.NaN;                    // the handler's own height for a lever whose posed pivot floats
    public float LandFloorY = float.NaN;                 // the recovered floor height under the bar, for the legs
    public float LookX = float.NaN, LookZ;
    /// <summary>
    /// -1 leaves either one unset.
    /// </summary>
    public int DigitRow = -1, Procedure = -1;
    public float X, Y, Z;
    /// <summary>
    /// Each target gets its own six-entry array.
    /// </summary>
    public uint[] Flags = new uint[6];  // the raw scene group, kept for "where we were"
    public bool RightLever;             // the help file's right seat, spoken once per pair
    public PromptZone? ActionZone, LandingZone;    // an area prompt the map writes past its own spot
    public float ActionZoneY, LandingZoneY;
    /// <summary>
    /// The division of the field whose table the row was read from; a person's placement on the
    /// same division and spot covers a talk row.
    /// </summary>
    public int Field;
    /// <summary>
    /// The object the row belongs to in the field's object list (.OBL); zero when it belongs to
    /// none, and then the row is a discarded one.
    /// </summary>
    public ObjectRef Entity;

    /// <summary>Where the row stands.</summary>
    public Vector3 Ground => new(X, Y, Z);
    /// <summary>
    /// Where taking the row leaves you: its pair's spot, or its own ground when it has none (a
    /// step that goes nowhere, which a route plan drops).
    /// </summary>
    public Vector3? LandsAt => float.IsNaN(PairX) ? Ground : new Vector3(PairX, PairY, PairZ);

    /// <summary>An object's id in the field's object list; 0 is no object.</summary>
    internal readonly record struct ObjectRef(int Id)
    {
        public bool IsZero() => Id == 0;
    }
}
