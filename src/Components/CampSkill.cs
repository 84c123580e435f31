namespace p5r.accessibility.Components;

/// <summary>
/// Camp command 0, Use a Skill (CAMP_MAIN state 6, command 0). Nothing in src locates the
/// command's phases or its blocks for the caster, the skill list and the target, so this has no
/// reader yet.
/// </summary>
internal sealed class CampSkill
{
    internal CampSkill() { }
}
