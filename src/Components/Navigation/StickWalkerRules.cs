using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// What stick-walking has to decide - the end of it, and the hold's length - kept to numbers
/// and lines. The Shibuya slots, the scatter bookkeeping and the coroutine stay beside the
/// prompt they drive.
/// </summary>
internal static class StickWalkerRules
{
    /// <summary>Standing still this long with the route unfinished says the walk stuck.</summary>
    internal const long StuckMs = 2500;

    /// <summary>The hold's wait once it is dead outside a Shibuya street, or once the ride-outs
    /// there have run out.</summary>
    internal const long HeldGraceMs = 200;

    /// <summary>The hold's wait while a Shibuya street could still show a prompt - the length
    /// of one ride-out before giving up.</summary>
    internal const long RideOutMs = 3000;

    /// <summary>Ride-outs in a row that have got nothing worth going to.</summary>
    internal const int MaxRideOuts = 3;

    /// <summary>A ride-out in a Shibuya street counts as progress if it tops the ride before
    /// going or comes back along it from this far out - else, and once clear of where it began,
    /// a ride back down a street with no stairs or doors done only says so.</summary>
    internal const float RideOutProgressCm = 100f;

    /// <summary>Further from the stick's last place than this - the ride that already happened,
    /// still wearing off - is the game's doing, not the player's: a ride's slide carries it past
    /// a slant where a walk turns, most in a dash or by catching a ledge or a car.</summary>
    internal const float MovedByGameCm = 150f;

    /// <summary>Give the prompt as long as the prop lists take to come in once the slots are set
    /// - a red light's diagonal street has ~3000 cm lists to move the whole way down - and hold
    /// the stick until the words are already out.</summary>
    internal const long StepWaitMs = 1500;

    /// <summary>A street whose prompt is carried on into its trigger short of the arrival takes
    /// this long to carry it out past its own foot.</summary>
    internal const long IntoTriggerMs = 1500;

    /// <summary>Past the stop this far along a ledge and the last one is carried off, not pressed.</summary>
    internal const float LedgePastCm = 30f;

    /// <summary>A tap has passed by this point - the prompt is written out for the hold then and
    /// not before or after only.</summary>
    internal const long PressedMs = 300;

    /// <summary>An animated stair's tread still runs level, carrying its frame through the ~100 cm
    /// a tap drags; the held one falls the few centimetres away - what says a hold past a tap came
    /// off the tread rather than staying on it.</summary>
    internal const float BeamClearCm = 150f;

    /// <summary>
    /// The reasons a walk can stop. Decide checks them in a fixed order, so a player move outranks
    /// a prompt, a prompt outranks arrival, and arrival outranks being stuck.
    /// </summary>
    internal enum End
    {
        None,
        PlayerMoved,
        Prompt,
        RouteEnd,
        Stuck,
    }

    /// <summary>
    /// What one new frame means for a walk under way - the player (rode out, or walked it out
    /// on the way to a ride), then the prompt (a tap at once, given as long again once it lands
    /// in its own street, which a hold turns to), then the arrival (which may not be on a
    /// prompt), then the stop. <paramref name="promptAtStart"/> is whether the prompt that
    /// accepted the walk was already there - told apart because a real street's is set offset
    /// between the two sides and can last while the camera turns round, where a leftover one
    /// moves on. <see cref="End.None"/> while it stays under way.
    /// </summary>
    internal static (End End, bool PromptAtStart) Decide(
        bool promptUp, bool promptAtStart, bool inItsTrigger, bool arrived, long sinceMovedMs, bool playerMoved)
    {
        // The hold is still running, so the stick hasn't been let go: anything the prompt shows
        // now came while it was running - a ride carried onto this road by the ride that brought
        // it - never a place the player has reached.
        if (playerMoved)
        {
            // This is checked first, so it wins even when a prompt is up or the route is done on
            // the same frame.
            return (End.PlayerMoved, promptAtStart);
        }

        // A prompt that was already up when the walk began ends it only once the player stands in
        // its trigger. Until then the flag follows promptUp. Once that prompt is gone, the flag
        // drops to false, and any prompt after that ends the walk through the branch below.
        if (promptAtStart && !inItsTrigger)
        {
            // a tap always leaves one - it's off now, or about to be off once the button goes.
            // One a walk inherits, from somewhere the player isn't - mid-slope above a road it
            // crosses without joining - doesn't get that, so a hold carried into the road it
            // belongs to isn't waited out. It's standing on the prompt's own trigger that tells
            // them apart: holding on into a street doesn't show its prompt the instant it lands
            // - its slot's list takes the game's assets to come in - so the ride-out is let
            // start off a prompt that isn't there yet. That hold is still going on then, so it
            // is the game's carry, not the player's go.
            promptAtStart = promptUp;
        }
        else if (promptUp)
        {
            // A tap isn't the end before the player arrives at the carried prompt's stop - an
            // inherited one can be another street's (a village's, along the way) that got there
            // first. Nor is one still at its start; the hold keeps its grip for it to move. And the
            // end is the prompt's words, not the frame it says them the first time: a hold carried
            // into another street lands where the prompt is still its stop's and moves on a frame
            // or two later. A hold's own prompt is its ride's - letting go is reaching it.
            return (End.Prompt, promptAtStart);
        }

        // This is checked after the prompt, so a prompt showing on the arrival frame reports
        // Prompt rather than RouteEnd.
        if (arrived)
        {
            return (End.RouteEnd, promptAtStart);
        }

        // The comparison is strict: at exactly 2500 ms the walk is still under way. Stuck is only
        // reached with no prompt showing and the route unfinished.
        if (sinceMovedMs > StuckMs)
        {
            return (End.Stuck, promptAtStart);
        }

        // The caller feeds the returned flag back in on the next frame. Passing the original value
        // instead would bring back a prompt this call has already let go.
        return (End.None, promptAtStart);
    }

    /// <summary>
    /// The posture's count of ride-outs that haven't got anywhere - reset when one gets
    /// <see cref="RideOutProgressCm"/> done on its own, by topping the ride before going or from
    /// back along it, before the grace's out.
    /// </summary>
    internal static int RideOutsInARow(int rideOuts, float fromLastCm) =>
        fromLastCm >= RideOutProgressCm ? 0 : rideOuts;

    /// <summary>
    /// Whether the stick's been taken off the walk rather than carried along - a ride leaves it
    /// hundreds of cm off a held slant where the walk turns along it, so the walk's is where the
    /// control is, not where the ride put the player.
    /// </summary>
    internal static bool MovedByGame(float heldFromCm) => heldFromCm > MovedByGameCm;

    /// <summary>When a hold whose prompt can't run any more ends - at once in a battle or a talk;
    /// else past the dead grace; or, in a Shibuya street, past a ride-out's, until the three
    /// rides out in a row that have got nothing (<see cref="RideOutsInARow"/>) - held over it a
    /// real one carries it into the prompt it leads to and the hold takes it the usual way.</summary>
    internal static bool HoldEnds(long heldMs, bool realWorld, bool battle, int rideOuts, bool talk = false) =>
        battle || talk
            || heldMs >= (realWorld && rideOuts < MaxRideOuts ? RideOutMs : HeldGraceMs);

    /// <summary>A walk that arrived with the player still short of a prompt it followed into its
    /// trigger, part way over it, holds on into it - the next prompt blocks the game's carry, so
    /// it can only run on while this grip does.</summary>
    internal static bool IntoTrigger(bool arrived, bool stopInTrigger, bool inTrigger, long carriedOnMs) =>
        arrived && stopInTrigger && !inTrigger && carriedOnMs < IntoTriggerMs;

    /// <summary>
    /// A walk that's reached the stop past a ledge's foot and still short of its top - the player
    /// has come to rest on a slope with the next prompt set and drifts back, so the controls
    /// keep the stick: the drift goes as soon as they're relaxed, the prompt they got there
    /// predates the ride, and a ride still short of the ledge keeps its own grip.
    /// </summary>
    internal static bool OntoLedge(bool arrived, bool ledge, float pastStopCm, long stillMs, long carriedOnMs) =>
        arrived && ledge && pastStopCm < LedgePastCm && stillMs < PressedMs && carriedOnMs < IntoTriggerMs;

    /// <summary>
    /// Whether a point is within <paramref name="within"/> of any of a set of posts' beams - a
    /// sloped beam posted on two levels, that a road object's Y can sit either one short of,
    /// decides which level.
    /// </summary>
    internal static bool NearBeam(Vector2 p, IEnumerable<BeamLine.Beam> beams, float within) =>
        beams.Any(b => new[] { (b.A, b.B), (b.B, b.D), (b.D, b.C), (b.C, b.A) }.Any(side =>
        {
            // Each beam is walked as the closed outline A, B, D, C. The corner order matters:
            // taking A, B, C, D in sequence would cross the shape's diagonals.
            var (a, d) = side;
            var axis = d - a;
            // t is the projection of p onto the side, clamped to 0..1, which gives the nearest
            // point on the segment. A side with squared length under 1e-6 is treated as the single
            // point a, so nothing divides by almost zero. For example, a=(0,0), d=(10,0), p=(15,3)
            // gives t clamped to 1, nearest point (10,0), distance about 5.83.
            var t = axis.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(p - a, axis) / axis.LengthSquared(), 0f, 1f);
            // The limit is inclusive. An empty beam set always gives false.
            return Vector2.Distance(p, a + axis * t) <= within;
        }));
}
