using p5r.accessibility.Audio;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Batting practice: an aiming tone for the pitch.
/// </summary>
internal sealed partial class Batting
{
    private const string TaskName = "BattingSceneCreate";
    private const int ScenePitching = 7, StepWindup = 0, StepFlight = 1;
    private const int Read = 0x400, Pitches = 5;
    private const float Reaction = 0.27f, OutputDelay = 0.12f, AngleRange = 0.3f, AngleTolerance = 0.04f;

    private readonly AimTone _tone = new();
    private readonly byte[] _buf = new byte[Read];

    internal Batting() => new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.Batting" }.Start();

    /// <summary>
    /// The tone would set Want() against the bat's angle (AngleRange, AngleTolerance) while the
    /// scene reads ScenePitching, and the swing cue would come ContactTime() less Reaction and
    /// OutputDelay after the step turns from StepWindup to StepFlight. Nothing in src locates the
    /// scene, the step or the bat's angle in the block, so there is nothing to follow yet and the
    /// thread ends at once.
    /// </summary>
    private void Poll() { }

    private void StopTone(ref bool toneOn)
    {
        _tone.Off();
        toneOn = false;
    }

    private float F(int o) => BitConverter.ToSingle(_buf, o);
    private int I(int o) => BitConverter.ToInt32(_buf, o);

    /// <summary>Time from the moment the ball leaves until it meets the bat.</summary>
    private float ContactTime() => F(0x74) / (30f * Math.Max(1, I(0x6C)));

    /// <summary>
    /// The aim angle needed for the ball's height at the contact point.
    /// </summary>
    private float Want()
    {
        var t = ContactTime();
        // The last term falls with time: at t = 0.5 it is 9.8995 - 24.5 = -14.6.
        return NeededAngle(F(0x354) + F(0x364) * F(0x74) + (t * 19.799f - 98f * t * t));
    }

    /// <summary>
    /// Linear: height 101 needs 0.14, each unit higher 0.0126 less, so 111 needs 0.014.
    /// </summary>
    internal static float NeededAngle(float height) => 0.14f - 0.0126f * (height - 101f);

    private static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n} {what}s";
}
