/*
 * Describes the painting on the nearest easel using a background thread that polls every 100 ms.
 * It only acts while the game has focus, CheckPrompt.Current equals SayuriPrompt and Field reports
 * the Major/Minor field. On each tick it scans the laid-out models for easels, keeps the nearest
 * one within range of the camera, and speaks the Versions entry picked by that easel's Anim value.
 * The last described easel lives in a local, so the same easel is not repeated. Losing the prompt
 * resets it, so coming back describes the easel again.
 */
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Describes the painting on the easel nearest the player while the painting
/// prompt is up on its field. The game picks one of four versions per easel,
/// so an easel is described when it becomes the nearest one.
/// </summary>
internal sealed class SayuriPaintings
{
    // The field the painting scene plays on.
    private const int Major = 153;
    /// <summary>
    /// Both Major and Minor must match the map and objm values from Field.TryGetCurrent.
    /// </summary>
    private const int Minor = 8;

    private static readonly (int, int) SayuriPrompt = (1, 56);

    // The easel's model.
    private const int EaselMajor = 53;
    private const int EaselMinor = 82;

    /// <summary>
    /// Horizontal radius over X and Z only, compared squared: 250 becomes 62500.
    /// </summary>
    private const float Near = 250f;
    /// <summary>
    /// Separate vertical tolerance: the easel's Y must be within 200 of the camera's Y.
    /// </summary>
    private const float NearHeight = 200f;

    /// <summary>
    /// Indexed by the easel's Anim value; only 0 to 3 map to a text.
    /// </summary>
    private static readonly string[] Versions =
    [
        "Painting: a woman in a red robe, a blossoming plum branch across the top, " +
            "a long lock of her hair falling over the robe. " + Behind,
        "Painting: a woman in a red robe, bare sky across the top with no branch, " +
            "a long lock of her hair falling over the robe. " + Behind,
        "Painting: a woman in a blue robe, a blossoming plum branch across the top, " +
            "a long lock of her hair falling over the robe. " + Behind,
        "Painting: a woman in a red robe, a blossoming plum branch across the top, " +
            "her hair drawn back, ending at her neck. " + Behind,
    ];

    /// <summary>
    /// Being a const, Behind can be used in the initializer above even though it is declared after
    /// it.
    /// </summary>
    private const string Behind =
        "Pale yellow moon behind her, purple clouds below.";

    private readonly System.Threading.Thread _thread;

    internal SayuriPaintings()
    {
        _thread = new System.Threading.Thread(Poll)
        {
            IsBackground = true,
            Name = "P5RAccess.SayuriPaintings",
        };
        _thread.Start();
    }

    private void Poll()
    {
        // Address of the easel last described, 0 when none.
        nint easel = 0;
        // Buffers are reused across ticks; only the first node's position is read.
        var found = new System.Collections.Generic.List<LayoutModels.Laid>();
        var nodes = new System.Numerics.Vector3[1];

        while (true)
        {
            System.Threading.Thread.Sleep(100);

            try
            {
                if (!Utils.GameHasFocus())
                {
                    continue;
                }

                var prompt = CheckPrompt.Current;
                if (prompt != SayuriPrompt)
                {
                    // Clearing here means leaving the prompt and returning describes the same
                    // easel again.
                    easel = 0;
                    continue;
                }

                if (!Field.TryGetCurrent(out int map, out int objm, out int roomNo) ||
                    map != Major || objm != Minor ||
                    !Field.TryGetDungeonPosition(
                        out float camX, out float camY, out float camZ) ||
                    !LayoutModels.TryGet(found))
                {
                    continue;
                }

                nint hit = 0;
                int best = -1;
                // Starting at Near squared means only easels strictly closer than 250 units can
                // win.
                float bestDistSq = Near * Near;
                foreach (var laid in found)
                {
                    if (laid.Major != EaselMajor || laid.Minor != EaselMinor ||
                        LayoutModels.ReadNodes(laid.At, nodes) < 1)
                    {
                        continue;
                    }
                    float ex = nodes[0].X - camX;
                    float ez = nodes[0].Z - camZ;
                    float distSq = ex * ex + ez * ez;
                    // For example, an easel 150 away on X and 200 on Z gives 22500 + 40000 =
                    // 62500, which is not below 62500, so it is skipped.
                    if (distSq < bestDistSq &&
                        System.Math.Abs(nodes[0].Y - camY) < NearHeight)
                    {
                        hit = laid.At;
                        best = laid.Anim;
                        bestDistSq = distSq;
                    }
                }

                // The unsigned casts also reject a negative Anim: -1 becomes 4294967295, which is
                // at least 4.
                if (hit == 0 || hit == easel ||
                    (uint)best >= (uint)Versions.Length)
                {
                    continue;
                }

                easel = hit;
                Speech.SayEventAsync(Versions[best]);
                Utils.LogDebug($"[Sayuri] easel {hit:X} plays {best}");
            }
            catch (System.Exception ex)
            {
                // A failure is logged and the loop waits an extra second before polling again.
                Utils.LogError("[Sayuri] poll failed: " +
                    ex.GetType().Name + ": " + ex.Message);
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
