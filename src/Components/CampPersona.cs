using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Camp's Persona menu: the list of up to 32 owned Personas, read from the list block in
/// CAMP_MAIN's work - the highlight at +38, the count at +326 and the Persona ids at
/// +302 + 2i (<see cref="PersonaData"/>).
///
/// Sub-state 4 is the list itself, 6 the stats page over the same slot and 8 the
/// background page.
/// </summary>
/// <remarks>
/// Sub-state 7 is left alone here.
/// </remarks>
internal class CampPersona
{
    /// <summary>
    /// Shared with the other camp readers. This one acts only while command 3 is open.
    /// </summary>
    private const string TaskName = "CAMP_MAIN";
    /// <summary>A command is open.</summary>
    private const int StateCommand = 6;
    /// <summary>Command code of the Persona entry.</summary>
    private const int CommandPersona = 3;
    /// <summary>The list page.</summary>
    private const int ListInput = 4;
    /// <summary>The stats page over the highlighted slot.</summary>
    private const int StatsView = 6;
    /// <summary>A sub-state this reader skips.</summary>
    private const int Arrange = 7;
    /// <summary>The background page (sub-state 8).</summary>
    private const int Background = 8;
    /// <summary>The list block's offset in CAMP_MAIN's work.</summary>
    private const int Block = 0x4D680;
    /// <summary>Offsets in the status page's work: the Persona shown, the EXP to the next level, the affinities.</summary>
    private const int OffShown = 66, OffNextExp = 172, OffAffinities = 104;
    /// <summary>
    /// 12 polls at 40 ms is roughly half a second. After that the stats are spoken without the
    /// page's own figures.
    /// </summary>
    private const int PageWaitPolls = 12;
    /// <summary>Key actions for the stats page, delete and background.</summary>
    private const int SubAction = 3;
    /// <summary>
    /// If a binding can't be read, the game's default key is named instead.
    /// </summary>
    private const int DeleteAction = 59;
    private const int BackgroundAction = 49;

    /// <summary>The Persona command's look.</summary>
    private const string Look =
        "The highlighted Persona stands on the right as a full 3D model.";

    private readonly Thread _thread;

    /// <summary>The key bound to <paramref name="action"/>, or the game's default.</summary>
    private static string Key(int action, string fallback) => KeyBindings.Keys(action) ?? fallback;

    internal CampPersona()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampPersona" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // 16 bytes: state at +0, sub-state at +4, command id as a short at +10.
        var w = stackalloc byte[16]; // state, sub-state, ?, command
        // The highlight's sub-state and row.
        (int, int) spoken = (-1, -1);
        // True from the start, so the first entry plays the look and the key hints.
        bool welcome = true;
        // slotInUse starts at -1, so the first poll only records it. pageWait counts polls spent
        // waiting for the stats page.
        int slotInUse = -1, pageWait = 0;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                // Any other screen re-arms the row and the welcome for the next time Persona
                // opens.
                if (work == 0 || !Utils.TryReadRaw(work, w, 16) || *(int*)w != StateCommand || *(short*)(w + 10) != CommandPersona)
                {
                    spoken = (-1, -1); // re-announce on return
                    welcome = true;
                    continue;
                }

                int listState = *(int*)(w + 4);
                // Nothing is spoken and nothing is forgotten, so coming back to the same row stays
                // quiet.
                if (listState == Arrange) continue;
                // The background page: say it as the status page gives it.
                if (listState == Background)
                {
                    var banner = PersonaStatusPage.Background();
                    // Keyed by the banner's first item, so an unchanged banner is not repeated.
                    if (banner is { } b && spoken != (listState, b.Item1))
                    {
                        spoken = (listState, b.Item1);
                        Speech.SayAsync(b.Item2, true);
                    }
                    continue;
                }
                // Any other sub-state is forgotten, so returning to the list or stats page speaks
                // again.
                if (listState is not (4 or 6)) { spoken = (-1, -1); continue; }

                nint block = work + Block;
                short idx = 0, slotCount = 0, persona = 0;
                if (!Utils.TryReadRaw(block + 38, &idx, 2) || !Utils.TryReadRaw(block + 326, &slotCount, 2)) continue;
                int inUse = PersonaData.SlotInUse();
                // A change of the Persona in use relabels the list: say the row again.
                if (inUse != slotInUse && spoken.Item1 == 4) spoken.Item2 = -1;
                slotInUse = inUse;
                // The unsigned cast also rejects a negative index. A list holds at most 32
                // Personas.
                if (spoken == (listState, idx) || slotCount <= 0 || slotCount > 32 || (uint)idx >= (uint)slotCount) continue;
                if (!Utils.TryReadRaw(block + 302 + idx * 2, &persona, 2)) continue;
                // An unknown id leaves spoken unchanged, so it is tried again next poll.
                if (PersonaData.Get(persona) is not { } p) continue;
                string arcana = p.Arcana == null ? "" : $", {p.Arcana}";

                string user = persona == PersonaData.SlotInUse() ? ", in use" : "";
                string selection;
                if (listState == ListInput)
                {
                    selection = $"{p.Name}{arcana}, level {p.Level}{user}, {idx + 1} of {slotCount}";
                    // The question is prefixed only on arriving at the list from another
                    // sub-state.
                    if (spoken.Item1 != ListInput)
                        selection = "Which Persona do you want to change to? " + selection;
                    // The key hints go only with the welcome line.
                    if (welcome)
                        selection += $". {Key(SubAction, "N")}: Stats. {Key(DeleteAction, "H")}: Delete.";
                }
                else
                {
                    // The stats page: name, level, traits, stats and skills. The page's own
                    // figures are used only once it shows this Persona.
                    nint page = PersonaStatusPage.Work;
                    ushort shown = 0;
                    // The page's figures count only when its shown id matches this Persona.
                    // Otherwise they may still belong to the last one.
                    bool fresh = page != 0 && Utils.TryReadRaw(page + OffShown, &shown, 2) && shown == p.Id;
                    // The page writes its cells a few frames after the list lands: wait a while for it.
                    if (!fresh && ++pageWait < PageWaitPolls) continue;
                    // Reset whether the page arrived or the wait ran out, so the next Persona gets
                    // its own full wait.
                    pageWait = 0;
                    string figures = "";
                    if (fresh)
                    {
                        uint exp = 0;
                        // Zero, or anything at 10,000,000 or more, is dropped as not a real
                        // figure.
                        if (Utils.TryReadRaw(page + OffNextExp, &exp, 4) && exp > 0 && exp < 10000000u)
                            figures += $" Next level in {exp:N0} EXP.";
                        if (VelvetData.Affinities(page + OffAffinities) is { } elements)
                            figures += $" {elements}.";
                    }
                    string next = PersonaData.NextSkill(p.Id, p.Level, 1) is { } skill
                        ? $" Next skill at level {skill.Item1}: {skill.Item2}."
                        : "";
                    string? trait = PersonaData.TraitLine(PersonaData.TraitOf(p.Id, 1));
                    selection =
                        $"{p.Name}{arcana}, level {p.Level}{user}.{(trait != null ? " " + trait : "")}" +
                        $"{figures} {PersonaData.StatLine(p.Stats)}{Party.AccessorySkill(1)} {PersonaData.SkillLine(p.Skills)}{next}";
                    // The first stats line after the list gets "Stats." and the key hints.
                    if (spoken.Item1 != StatsView)
                        selection = $"Stats. {selection} {Key(SubAction, "N")}: traits and skills. {Key(BackgroundAction, "Ctrl")}: Background.";
                }
                // Recorded only once a line is built. Every earlier continue leaves the row to be
                // tried again.
                spoken = (listState, idx);
                if (welcome)
                {
                    welcome = false;
                    selection = Looks.After("Persona. " + selection, "camp.persona", Look);
                }
                Speech.SayAsync(
                    PersonaLooks.After(selection, PersonaDescriptions.Persona(p.Id)), true);
            }
            catch (Exception ex)
            {
                Utils.LogError("[Persona] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }
}
