using System.Numerics;

namespace p5r.accessibility.Native;

/// <summary>The field task's state read straight from the game's memory: the zone (major / minor / div), the player's
/// dungeon position, facing and control bits, the camera's mode and angles, and the live character nodes on the field.</summary>
/// <remarks>Everything is read through the field task's work pointer, which is zero outside FIELD, so every reader reports
/// failure (or unknown) rather than a stale value between zones.</remarks>
internal static class Field
{
        // The field task's static node and its stored id: a plain read of the static chain, so no reliance on when the task
        // last ran. Zero outside FIELD.
        private const int StaticNode = 0x2900BF8;
        private const int StaticId = 0x2900BF0;
        private const int OffNodeId = 0xb8;
        private const int OffMajor = 0x1f0;
        private const int OffMinor = 0x1f2;
        private const int OffDiv = 0x1fa;
        private const int OffHandle = 8;
        private const int OffNodePosition = 0xa0;
        private const int OffDungeonPosition = 0x2a30;
        private const int OffFacing = 0x2a40;
        private const int OffPlayerState = 0x2c50;
        internal const int ListenType = 9;
        private static HeldMove? _heldMove;
        // The hold in progress, judged at the transition: a move seen through the whole stretch is published at the release.
        // Battle spans are discarded.
        private static HeldMove? _heldFrom;
        private static volatile bool _heldBattle;
        /// <summary>
        /// This is the least distance between the start and the release of a hold for it to be kept
        /// as a held move.
        /// </summary>
        private const float HeldMoveCm = 100f;
        // A node this far from the handle is a stale record.
        private const float StaleHandleCm = 150f;
        // Two live copies of one named model this close read as one person.
        private const float SameModelCm = 60f;
        // The field task's work pointer, reached through the static node, guarded by the stored id and validated
        // (FIELD only; zero between zones).
        internal static unsafe nint Work()
        {
            nint node = 0, id = 0, live = 0;
            // All three reads must succeed. The node's own id at +0xb8 must equal the stored id,
            // otherwise no work pointer is returned.
            if (!Utils.TryReadRaw(Utils.BaseAddress + StaticNode, &node, 8) || node == 0)
            {
                return 0;
            }
            if (!Utils.TryReadRaw(Utils.BaseAddress + StaticId, &id, 8) || id == 0)
            {
                return 0;
            }
            if (!Utils.TryReadRaw(node + OffNodeId, &live, 8) || live != id)
            {
                return 0;
            }
            return TaskRegistry.WorkOf(node);
        }

        // Player state: 0 at rest, other values while the player is in some action. -1 before the structure allocates,
        // against which every test below is false.
        internal static unsafe int PlayerState()
        {
            nint work = Work();
            short state = 0;
            // An unreadable state gives -1, which matches none of the action or rest values.
            return work != 0 && Utils.TryReadRaw(work + OffPlayerState, &state, 2) ? state : -1;
        }

        // In action at all: states two through four and eleven.
        internal static bool InAction()
        {
            int s = PlayerState();
            return s is 2 or 3 or 4 or 11;
        }

        // The player's dungeon coordinates.
        internal static unsafe bool TryGetDungeonPosition(out float x, out float y, out float z)
        {
            x = y = z = 0f;
            nint work = Work();
            float px = 0f, py = 0f, pz = 0f;
            if (work == 0
                || !Utils.TryReadRaw(work + OffDungeonPosition, &px, 4)
                || !Utils.TryReadRaw(work + OffDungeonPosition + 4, &py, 4)
                || !Utils.TryReadRaw(work + OffDungeonPosition + 8, &pz, 4)
                || !float.IsFinite(px)
                || !float.IsFinite(py)
                || !float.IsFinite(pz))
            {
                return false;
            }
            x = px;
            y = py;
            z = pz;
            return true;
        }

        // The player's facing in the ground plane, unit, derived from the rotation quaternion (field task + 0x2a40).
        // The quaternion is not kept normalised, so normalise at read; a degenerate read reports unknown rather than a
        // meaningless heading.
        internal static unsafe bool TryGetPlayerFacing(out float fx, out float fz)
        {
            fx = fz = 0f;
            nint work = Work();
            float qx = 0f, qy = 0f, qz = 0f, qw = 0f;
            if (work == 0
                || !Utils.TryReadRaw(work + OffFacing, &qx, 4)
                || !Utils.TryReadRaw(work + OffFacing + 4, &qy, 4)
                || !Utils.TryReadRaw(work + OffFacing + 8, &qz, 4)
                || !Utils.TryReadRaw(work + OffFacing + 12, &qw, 4))
            {
                return false;
            }
            // These are the quaternion's rotation of the +z axis, keeping only x and z. The
            // identity (0, 0, 0, 1) gives (0, 1). The quarter turn (0, 0.707, 0, 0.707) gives (1,
            // 0).
            float x = 2f * (qx * qz + qw * qy);
            float z = 1f - 2f * (qx * qx + qy * qy);
            float len = MathF.Sqrt(x * x + z * z);
            // A facing that points nearly straight up or down leaves almost no ground component.
            // Below 0.001 it is reported as unknown rather than normalised into noise.
            if (!float.IsFinite(len) || len < 0.001f)
            {
                return false;
            }
            fx = x / len;
            fz = z / len;
            return true;
        }

        // Live when the reads land; a miss means FIELD has not allocated the structure.
        internal static unsafe bool TryGetCurrent(out int major, out int minor, out int div)
        {
            major = minor = div = -1;
            nint work = Work();
            ushort maj = 0, min = 0, dv = 0;
            if (work == 0
                || !Utils.TryReadRaw(work + OffMajor, &maj, 2)
                || !Utils.TryReadRaw(work + OffMinor, &min, 2)
                || !Utils.TryReadRaw(work + OffDiv, &dv, 2))
            {
                return false;
            }
            major = maj;
            minor = min;
            div = dv;
            return true;
        }

        // The stored field event's major/minor pair, read beside the zone numbers.
        internal static unsafe bool TryGetFieldEvent(out int major, out int minor)
        {
            minor = major = 0;
            nint work = Work();
            ushort maj = 0, min = 0;
            // The pair sits 0x1a and 0x1c past the major, that is at +0x20a and +0x20c.
            if (work == 0
                || !Utils.TryReadRaw(work + OffMajor + 0x1a, &maj, 2)
                || !Utils.TryReadRaw(work + OffMajor + 0x1c, &min, 2))
            {
                return false;
            }
            major = maj;
            minor = min;
            return true;
        }

        // The camera's view through the field's camera controller: the two orbit angles, whether the player is turning the
        // view, and the controller's mode.
        internal static unsafe bool TryGetCameraView(out float tiltDeg, out float yawDeg, out bool playerTurning, out int mode)
        {
            tiltDeg = yawDeg = 0f;
            playerTurning = false;
            mode = -1;
            nint work = Work();
            nint cam = 0, steer = 0;
            if (work == 0
                || !Utils.TryReadRaw(work + 0x100, &cam, 8)
                || cam == 0
                || !Utils.TryReadRaw(cam + 0x48, &steer, 8)
                || steer == 0)
            {
                return false;
            }
            int m = 0;
            float pitch = 0f, yaw = 0f, x1 = 0f, b1 = 0f;
            if (!Utils.TryReadRaw(steer + 0x10, &m, 4)
                || !Utils.TryReadRaw(steer + 0x300, &pitch, 4)
                || !Utils.TryReadRaw(steer + 0x304, &yaw, 4)
                || !Utils.TryReadRaw(steer + 0x30C, &x1, 4)
                || !Utils.TryReadRaw(steer + 0x23C, &b1, 4))
            {
                return false;
            }
            if (!float.IsFinite(pitch) || !float.IsFinite(yaw))
            {
                return false;
            }
            tiltDeg = pitch;
            yawDeg = yaw;
            // Either a stick-like value beyond 0.5 or a second value beyond 0.01 counts as turning
            // the view.
            playerTurning = MathF.Abs(x1) > 0.5f || MathF.Abs(b1) > 0.01f;
            mode = m;
            return true;
        }

        // The camera's status block: the controller's current mode and the lock count. Both read through the task's camera
        // subsystem (work+0x100 -> +0x48); a miss reports unknown rather than a false mode.
        internal static unsafe bool TryGetCamera(out int mode, out int lockCount)
        {
            // Both stay at -1 when any read fails.
            mode = lockCount = -1;
            nint work = Work();
            nint cam = 0, steer = 0;
            if (work == 0
                || !Utils.TryReadRaw(work + 0x100, &cam, 8)
                || cam == 0
                || !Utils.TryReadRaw(cam + 0x48, &steer, 8)
                || steer == 0)
            {
                return false;
            }
            int m = 0, locks = 0;
            if (!Utils.TryReadRaw(steer + 0x10, &m, 4) || !Utils.TryReadRaw(steer + 0x268, &locks, 4))
            {
                return false;
            }
            mode = m;
            lockCount = locks;
            return true;
        }

        // Camera modes the player is free to look around in: 0 and 6 through 10.
        internal static bool CameraIsFree(int mode) => mode == 0 || (mode >= 6 && mode <= 10);

        // A metaverse major (banks 1xx).
        internal static bool IsMetaverse(int major)
        {
                 // 100 through 199 inclusive.
                 return major >= 100 && major < 200;
        }

        // The party slot's character handle closest to the player's dungeon position, within 60 units. -1 outside FIELD.
        internal static unsafe bool TryGetPlayerHandle(out int handle)
        {
            handle = -1;
            nint work = Work();
            float px, pz;
            if (work == 0 || !TryGetDungeonPosition(out px, out _, out pz))
            {
                return false;
            }
            // The search compares squared distances, so 3600 is the 60-unit limit squared. A slot
            // 50 units away scores 2500 and qualifies. Because of the "<=", a tie goes to the
            // later slot in PlayerSlots.
            float best = 3600f;
            foreach (int slot in PlayerSlots)
            {
                nint node = 0;
                int cid = -1;
                if (!Utils.TryReadRaw(work + slot, &node, 8)
                    || node == 0
                    || !Utils.TryReadRaw(node + OffHandle, &cid, 4)
                    || cid < 0
                    || !TryGetPlayerPosition(cid, out float hx, out _, out float hz))
                {
                    continue;
                }
                float d = (hx - px) * (hx - px) + (hz - pz) * (hz - pz);
                if (d <= best)
                {
                    best = d;
                    handle = cid;
                }
            }
            // handle stays -1 when no slot lies within 60 units, and the method then reports
            // false.
            return handle >= 0;
        }

        /// <summary>
        /// The order matters: it decides ties in TryGetPlayerHandle and which slot is tried first.
        /// </summary>
        private static readonly int[] PlayerSlots = [0x2a8, 0x2b8, 0x4c0, 0x4c8];

        // Coordinates are the live field tracking; they are unavailable outside FIELD or before the slot's model loads.
        private static int _couldMove = -1;

        // One party member's position, read through the slot's node and its model transform. False outside FIELD.
        internal static unsafe bool TryGetPlayerPosition(int handle, out float x, out float y, out float z)
        {
            x = y = z = 0f;
            nint work = Work();
            if (work == 0 || handle < 0)
            {
                return false;
            }
            foreach (int slot in PlayerSlots)
            {
                nint node = 0;
                int cid = -1;
                ulong flags = 0;
                nint model = 0;
                if (Utils.TryReadRaw(work + slot, &node, 8)
                    && node != 0
                    && Utils.TryReadRaw(node + OffHandle, &cid, 4)
                    && cid == handle)
                {
                    // Once a slot's handle matches, any failed read ends the search with false.
                    // Later slots are never tried.
                    if (!Utils.TryReadRaw(node, &flags, 8))
                    {
                        return false;
                    }
                    // Shifting the 64-bit word by 58 leaves its top six bits, so the kind is
                    // always 0..63. Kinds that TransformSlot does not list give 0, and the read
                    // stops there.
                    int off = TransformSlot((int)(flags >> 58));
                    if (off == 0 || !Utils.TryReadRaw(node + off, &model, 8) || model == 0)
                    {
                        return false;
                    }
                    float* p = stackalloc float[3];
                    if (!Utils.TryReadRaw(model + OffNodePosition, p, 12))
                    {
                        return false;
                    }
                    float px = *p, py = p[1], pz = p[2];
                    x = px;
                    y = py;
                    z = pz;
                    if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                    {
                        return false;
                    }
                    ushort seamMajor = 0;
                    // On majors 190..199 a slot position more than 150 units from the player's dungeon position is rejected.
                    if (Utils.TryReadRaw(work + OffMajor, &seamMajor, 2)
                        && seamMajor >= 190
                        && seamMajor < 200
                        && Utils.TryReadRaw(work + OffDungeonPosition, p, 12)
                        && float.IsFinite(*p)
                        && float.IsFinite(p[2])
                        && (*p - px) * (*p - px) + (p[2] - pz) * (p[2] - pz) > 22500f)
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        // A party member's ground heading as a unit vector, by the slot's handle. False when unread.
        internal static unsafe bool TryGetPlayerForward(int handle, out float fx, out float fz)
        {
            fx = fz = 0f;
            nint work = Work();
            if (work == 0 || handle < 0)
            {
                return false;
            }
            foreach (int slot in PlayerSlots)
            {
                nint node = 0;
                int cid = -1;
                if (Utils.TryReadRaw(work + slot, &node, 8)
                    && node != 0
                    && Utils.TryReadRaw(node + OffHandle, &cid, 4)
                    && cid == handle)
                {
                    return TryGetModelForward(node, out fx, out fz);
                }
            }
            return false;
        }

        // A model's ground heading from its transform node: (-Sz, Sx) of the node's axis at +32/+40, normalised.
        internal static unsafe bool TryGetModelForward(nint model, out float fx, out float fz)
        {
            fx = fz = 0f;
            ulong gate = 0;
            nint node = 0;
            float sx = 0f, sz = 0f;
            if (model == 0 || !Utils.TryReadRaw(model, &gate, 8))
            {
                return false;
            }
            int off = TransformSlot((int)(gate >> 58));
            if (off == 0 || !Utils.TryReadRaw(model + off, &node, 8) || node == 0)
            {
                return false;
            }
            // The axis x and z are the floats at +32 and +40 of the transform node.
            if (!Utils.TryReadRaw(node + 32, &sx, 4) || !Utils.TryReadRaw(node + 40, &sz, 4))
            {
                return false;
            }
            float len = MathF.Sqrt(sx * sx + sz * sz);
            // An axis shorter than 0.1 in the ground plane is reported as unknown.
            if (!float.IsFinite(len) || len < 0.1f)
            {
                return false;
            }
            // This turns the axis a quarter turn in the ground plane. An axis of (1, 0) gives a
            // heading of (0, 1), and an axis of (0, 2) gives (-1, 0) after normalising.
            fx = -sz / len;
            fz = sx / len;
            return true;
        }

        // The offset of a model's transform node pointer by the model kind (top six bits of its gate word); 0 when unknown.
        internal static int TransformSlot(int kind) => kind switch
        {
            3 or 4 or 7 or 15 or 16 or 19 or 23 or 24 or 29 or 31 => 736,
            1 or 2 or 6 or 30 => 744,
            8 or 9 or 10 => 776,
            12 => 1024,
            13 => 768,
            28 => 752,
            _ => 0,
        };

        // One live character node on the field.
        internal readonly record struct LiveNpc(int NameId, bool HasPosition, float X, float Y, float Z,
            bool Shown = true, int Type = 0, int Group = -1, bool Prompts = true, int HeardFlag = -1, float TalkRadius = 0f,
            bool Listen = false, int ResId = -1, int PathNode = -1, int StopNode = -1, bool Hidden = false,
            (float X, float Y, float Z)? Model = null);

        // A held step's span through one structure, read at its two transitions.
        internal sealed record HeldMove(int Major, int Minor, Vector3 From, Vector3 To);

        // A model's position through its transform node, rejecting implausible or origin reads.
        private static unsafe bool TryModelPosition(nint model, float* p, bool kind5 = true)
        {
            nint pos = TransformNode(model, kind5);
            return pos != 0 && Utils.TryReadRaw(pos + OffNodePosition, p, 12)
                && Plausible(*p) && Plausible(p[1]) && Plausible(p[2])
                && MathF.Abs(*p) + MathF.Abs(p[2]) > 1f;
        }

        // A character model's transform node - kind 5 rides a second slot at +800 when it is set. 0 unreadable or empty.
        internal static unsafe nint TransformNode(nint model, bool kind5 = true)
        {
            ulong gate = 0;
            nint node = 0, kid = 0;
            if (model == 0 || !Utils.TryReadRaw(model, &gate, 8))
            {
                return 0;
            }
            int k = (int)(gate >> 58);
            if (k == 5 && kind5)
            {
                // When the second slot at +800 is set, the node comes from its +32. When it is
                // empty, the node comes from +744. A failed read at either step gives 0.
                return !Utils.TryReadRaw(model + 800, &kid, 8) ? 0
                    : kid != 0 ? (Utils.TryReadRaw(kid + 32, &node, 8) ? node : 0)
                    : (Utils.TryReadRaw(model + 744, &node, 8) ? node : 0);
            }
            int off = TransformSlot(k);
            return off != 0 && Utils.TryReadRaw(model + off, &node, 8) ? node : 0;
        }

        private static bool Plausible(float v) => float.IsFinite(v) && MathF.Abs(v) < 1.0e6f;

        // Every live character node on the field's two node arrays, keyed by the node's id. False outside FIELD or before
        // the banks allocate.
        internal static unsafe bool TryGetLiveNpcs(Dictionary<int, LiveNpc> into)
        {
            into.Clear();
            nint work = Work();
            nint path = 0, bank2 = 0, banks = 0;
            ulong gate = 0;
            if (work == 0
                || !Utils.TryReadRaw(work + 0x2a0, &path, 8)
                || path == 0
                || !Utils.TryReadRaw(path, &gate, 8)
                || gate >> 58 != 11
                || !Utils.TryReadRaw(path + 0x7740, &bank2, 8)
                || bank2 == 0
                || !Utils.TryReadRaw(bank2 + 72, &banks, 8)
                || banks == 0)
            {
                return false;
            }
            // The two arrays differ in count, array and id-pointer offsets. The second is read
            // last, so its entry wins when both hold the same id.
            ReadNpcArray(banks, 128, 552, 16, into);
            ReadNpcArray(banks, 132, 544, 8, into);
            return true;
        }

        private static unsafe void ReadNpcArray(nint npcWork, int countAt, int arrayAt, int idPointerAt, Dictionary<int, LiveNpc> into)
        {
            int count = 0;
            nint array = 0;
            // A count outside 1..512 is taken as an unallocated array, and the whole array is
            // skipped.
            if (!Utils.TryReadRaw(npcWork + countAt, &count, 4) || count <= 0 || count > 512
                || !Utils.TryReadRaw(npcWork + arrayAt, &array, 8) || array == 0)
            {
                return;
            }
            float* f = stackalloc float[3];
            for (int i = 0; i < count; i++)
            {
                // Element stride 0x290.
                nint e = array + i * 0x290;
                nint spec = 0, spec2 = 0, node = 0;
                ulong sentinel = 0;
                ushort id = 0, res = 0;
                int nameId = 0;
                if (!Utils.TryReadRaw(e, &sentinel, 8) || !Utils.TryReadRaw(e + 32, &spec, 8) || !Utils.TryReadRaw(e + 40, &spec2, 8))
                {
                    // Failing to read an element's header stops the whole array, not just this
                    // element. Entries already added stay in the dictionary.
                    return;
                }
                // A node is kept only if bit 4 or bit 41 is set and bit 58 is clear. When bit 41
                // is clear, the node also needs a second model.
                if (spec == 0 || (sentinel & 0x200_0000_0010) == 0 || (sentinel & 0x400_0000_0000_0000) != 0
                    || ((sentinel & 0x200_0000_0000) == 0 && spec2 == 0)
                    || !Utils.TryReadRaw(e + idPointerAt, &node, 8) || node == 0
                    || !Utils.TryReadRaw(node, &id, 2)
                    || !Utils.TryReadRaw(e + 640, &nameId, 4))
                {
                    continue;
                }
                int type = 0;
                int group = -1;
                int heardFlag = -1;
                int pathNode = -1, stopNode = -1;
                if (!Utils.TryReadRaw(node + 88, &type, 4))
                {
                    type = 0;
                }
                if (!Utils.TryReadRaw(node + 80, &group, 4))
                {
                    group = -1;
                }
                if (!Utils.TryReadRaw(node + 92, &heardFlag, 4))
                {
                    heardFlag = -1;
                }
                if (!Utils.TryReadRaw(node + 2, &res, 2))
                {
                    res = 0xFFFF;
                }
                if (!Utils.TryReadRaw(e + 240, &pathNode, 4) || !Utils.TryReadRaw(e + 244, &stopNode, 4))
                {
                    pathNode = stopNode = -1;
                }
                // The first model is read without the kind-5 path. The second model uses it.
                bool taken = TryModelPosition(spec, f, false);
                // A node with no readable first model still goes into the result, with HasPosition
                // false and zeros for X, Y and Z.
                float x = taken ? f[0] : 0f, y = taken ? f[1] : 0f, z = taken ? f[2] : 0f;
                (float X, float Y, float Z)? placed = TryModelPosition(spec2, f, true) ? ((float X, float Y, float Z)?)(f[0], f[1], f[2]) : null;
                ulong speedBits = 0;
                bool hidden = spec2 != 0 && Utils.TryReadRaw(spec2 + 24, &speedBits, 8) && (speedBits & 0x8) != 0;
                float heading = 0f;
                nint sp = 0;
                // Bit 0 selects the first layout and bit 26 the second; otherwise the third
                // applies. The pointer sits at +16, +24 or +8, and the float at +0x80, +0x74 or
                // +0x18 of what it points to.
                int so = (sentinel & 1) != 0 ? 0x80 : ((sentinel >> 26 & 1) != 0 ? 0x74 : 0x18);
                if (Utils.TryReadRaw(e + ((sentinel & 1) != 0 ? 16 : ((sentinel >> 26 & 1) != 0 ? 24 : 8)), &sp, 8) && sp != 0
                    && !Utils.TryReadRaw(sp + so, &heading, 4))
                {
                    heading = 0f;
                }
                uint team = 0;
                int approach = -1;
                // Both words come from the same pointer and the same three layouts. If either read
                // fails, Listen and Prompts are false.
                bool spRead = sp != 0
                    && Utils.TryReadRaw(sp + ((sentinel & 1) != 0 ? 156 : ((sentinel >> 26 & 1) != 0 ? 136 : 44)), &team, 4)
                    && Utils.TryReadRaw(sp + ((sentinel & 1) != 0 ? 116 : ((sentinel >> 26 & 1) != 0 ? 104 : 12)), &approach, 4);
                // Prompts also needs bit 6 set and bits 41, 58 and 62 clear.
                bool prompts = spRead && approach != -1
                    && (sentinel & 0x40) != 0
                    && (sentinel & 0x4400_0200_0000_0000) == 0;
                // The id is 16-bit, so the key is never negative. A repeated id overwrites the
                // earlier entry.
                into[id] = new LiveNpc(nameId, taken, x, y, z,
                    (sentinel & 0x2000_0000_0000) != 0, type, group, prompts,
                    heardFlag, TalkRadius: Plausible(heading) ? heading : 0f,
                    Listen: spRead && (team & 0x100) != 0, ResId: res != 0xFFFF ? res : -1,
                    PathNode: pathNode,
                    StopNode: stopNode,
                    Hidden: hidden, Model: placed);
            }
        }

        // The work's 0x4000 flag at +0x2c54.
        internal static unsafe bool ThirdEyeHeld()
        {
            nint work = Work();
            uint flags = 0;
            return work != 0 && Utils.TryReadRaw(work + 0x2c54, &flags, 4) && (flags & 0x4000) != 0;
        }

        // The player's control bit: bit 0 of the work's control word.
        internal static unsafe bool PlayerHasControl()
        {
            nint work = Work();
            ulong bits = 0;
            return work != 0 && Utils.TryReadRaw(work + 0x1e0, &bits, 8) && (bits & 1) != 0;
        }

        // Player movement lock, bit 35 of the same control word. null when the work is not readable.
        internal static unsafe bool? MoveLocked()
        {
            nint work = Work();
            ulong bits = 0;
            // The result is null only when the word cannot be read. An unset bit gives false.
            return work != 0 && Utils.TryReadRaw(work + 0x1e0, &bits, 8)
                ? (bits & 0x8_0000_0000) != 0
                : null;
        }

        // The last result of JokerCanMove.
        internal static bool CouldMove => Volatile.Read(ref _couldMove) == 1;

        // Whether the player can act: the game has focus, no battle is running, and the control bit is set. On a
        // transition the change is logged and the hold noted.
        internal static bool JokerCanMove()
        {
            bool inBattle = BattleState.InBattle;
            // The value is 1 when the player can act and 0 otherwise. It is stored in _couldMove,
            // which starts at -1.
            int canMove = Utils.GameHasFocus() && !inBattle && PlayerHasControl() ? 1 : 0;
            // Seen the whole stretch: a battle during the hold discards it.
            if (inBattle)
            {
                // Once a battle is seen during a hold, it marks that hold until the next hold
                // begins.
                _heldBattle = true;
            }
            // Exchange returns the previous value, so NoteHold runs only on a change. Because
            // _couldMove starts at -1, the first call always counts as one.
            if (Interlocked.Exchange(ref _couldMove, canMove) != canMove)
            {
                Utils.LogDebug(canMove == 1 ? "[Field] Joker can move: sounds on" : "[Field] Joker held (menu, talk, scene, battle or load): sounds off");
                NoteHold(canMove == 1);
            }
            return canMove == 1;
        }

        // The held move a hold's release judged: moves below the threshold never land here.
        internal static HeldMove? LastHeldMove => Volatile.Read(ref _heldMove);

        private static void NoteHold(bool can)
        {
            if (!TryGetDungeonPosition(out float x, out float y, out float z)
                || !TryGetCurrent(out int major, out int minor, out _))
            {
                // With no position or zone, the pending hold is dropped. A later release then has
                // nothing to compare against.
                Volatile.Write(ref _heldFrom, null);
                return;
            }
            Vector3 here = new(x, y, z);
            if (!can)
            {
                // At the start of a hold, the battle mark is reset to whether a battle is running
                // now.
                _heldBattle = BattleState.InBattle;
                Volatile.Write(ref _heldFrom, new HeldMove(major, minor, here, here));
            }
            else
            {
                HeldMove? from = Volatile.Read(ref _heldFrom);
                // A hold from (0, 0, 0) released at (80, 0, 60) is exactly 100 away, so it is
                // published. The release must be in the same major and minor as the start.
                if (from is not null && !_heldBattle
                    && from.Major == major
                    && from.Minor == minor
                    && Vector3.Distance(from.From, here) >= HeldMoveCm)
                {
                    // Only To changes; Major, Minor and From come from the start of the hold.
                    Volatile.Write(ref _heldMove, @from with { To = here });
                }
                // The start is cleared either way, so each release judges only the hold just
                // ended.
                Volatile.Write(ref _heldFrom, null);
            }
        }
}
