using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Extracts the game's resource files for the data readers while the game is already running, instead of making the player
/// run the installer for it. It runs on a background thread and is skipped when the data is already there.
/// </summary>
internal static class GameDataSetup
{
    /// <summary>Set while extraction runs, so other components can wait for the data they depend on.</summary>
    internal static volatile bool Extracting;

    /// <summary>
    /// Does nothing when the data is already marked ready or custom. Extraction needs CPK/BASE.CPK
    /// beside the running executable.
    /// </summary>
    internal static void StartIfMissing()
    {
        if (Utils.GameDataReady || Utils.GameDataCustom)
            return;
        // A missing process path gives an empty folder, so the check below fails and the error is
        // logged instead of extracting.
        var game = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
        if (!File.Exists(Path.Combine(game, "CPK", "BASE.CPK")))
        {
            Utils.LogError($"[GameData] no CPK folder beside the game ({game}): nothing extracted");
            return;
        }
        // Set before the thread starts, so a reader checking straight after this call already sees
        // extraction in progress.
        Extracting = true;
        // The thread is a background thread so it never keeps the process alive at exit. Its lower
        // priority leaves the game's own threads ahead of it.
        new Thread(() => Run(game)) { IsBackground = true, Name = "P5RAccess.GameData", Priority = ThreadPriority.BelowNormal }.Start();
    }

    private static void Run(string game)
    {
        try
        {
            Speech.SayEventAsync("Unseen Desire is preparing its game data from your game. This takes a few seconds.");
            var watch = Stopwatch.StartNew();
            var files = GameDataFiles.Extract(Utils.ModDir, game, line => Utils.Log($"[GameData] {line}"));
            // Readiness is checked again afterwards, not inferred from the number of files
            // written.
            Utils.GameDataReady = GameDataFiles.Ready(Utils.ModDir, game);
            Utils.Log($"[GameData] extracted {files} files in {watch.ElapsedMilliseconds} ms into {Path.Combine(Utils.ModDir, "GameData")}");
            Speech.SayEventAsync(Utils.GameDataReady
                ? "The game data is ready."
                : "The game data could not be prepared. Run the installer to extract it.");
        }
        catch (Exception ex)
        {
            // Every failure is caught here, so the thread never throws. The finally block clears
            // Extracting on every path.
            Utils.LogError($"[GameData] extraction failed: {ex.GetType().Name}: {ex.Message}");
            Speech.SayEventAsync($"The game data could not be prepared: {ex.Message} Run the installer to extract it.");
        }
        finally { Extracting = false; }
    }
}
