using System;
using System.IO;
using p5r.accessibility.Components.Battle;

namespace p5r.accessibility.Components;

/// <summary>Short description lines for Personas and enemies, loaded once from the mod's data
/// files. Shown where a Persona is the one being read: the status page and the Compendium.</summary>
internal static class PersonaDescriptions
{
    internal const string EnabledKey = "persona_descriptions";
    internal static bool Enabled => ModSettings.GetBool(EnabledKey, true);

    /// <summary>
    /// The files are read on first use only. A failed load returns empty tables, and Lazy keeps
    /// them until restart.
    /// </summary>
    private static readonly Lazy<PersonaLooks> Data = new(Load);

    /// <summary>The line for a Persona, or null when off, unknown, or missing.</summary>
    internal static string Persona(int id) => Enabled ? Data.Value.Persona(id) : null;
    /// <summary>The line for an enemy, or null when off, unknown, or missing.</summary>
    internal static string Enemy(int id) => Enabled ? Data.Value.Enemy(id) : null;

    /// <summary>The line for the Persona on the status page, or null when the page holds none.</summary>
    internal static unsafe string OnPage(nint status, uint flags)
    {
        ushort id = 0;
        // The id is unsigned, so id <= 0 only rejects 0, which stands for no Persona here.
        return status == nint.Zero || PersonaStatusPage.Unregistered(flags)
                || !Utils.TryReadRaw(status + 0x42, &id, 2) || id <= 0 ? null : Persona(id);
    }

    /// <summary>The description row: the whole line, split into sentences for stepping through.
    /// Null without a line.</summary>
    internal static PanelCursor.Row? Row(string look) => look is { Length: > 0 }
        ? new PanelCursor.Row("Description. " + look, PersonaLooks.Sentences(look)) : null;

    private static PersonaLooks Load()
    {
        var looksPath = Utils.DataPath("persona_looks.txt", "gamedata");
        var modelsPath = Utils.DataPath("look_models.txt", "gamedata");
        try
        {
            if (!File.Exists(looksPath) || !File.Exists(modelsPath))
            {
                Utils.Log("[PersonaLooks] persona_looks.txt or look_models.txt missing — no Persona descriptions");
                // Empty tables make every lookup return null instead of throwing.
                return PersonaLooks.Parse("", "");
            }
            var data = PersonaLooks.Parse(File.ReadAllText(looksPath), File.ReadAllText(modelsPath));
            if (data.Skipped > 0) Utils.Log($"[PersonaLooks] {data.Skipped} lines not understood");
            return data;
        }
        catch (Exception ex)
        {
            Utils.LogError($"[PersonaLooks] load failed: {ex.GetType().Name}: {ex.Message}");
            return PersonaLooks.Parse("", "");
        }
    }
}
