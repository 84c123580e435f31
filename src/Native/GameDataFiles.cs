using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using CriFsV2Lib;
using CriFsV2Lib.Definitions;
using CriFsV2Lib.Definitions.Structs;
using CriFsV2Lib.Utilities.Parsing;

namespace p5r.accessibility.Native;

// The game's layout data, copied out of its CPK archives into a loose GameData folder beside this mod's files.
public static class GameDataFiles
{
    // The folder beside the mod's files.
    public const string Folder = "GameData";
    // The stamp of the rules version and of the archives it was extracted from, at the top of the folder.
    public const string StampFile = "extracted.json";
    // The stamp names it, so the files are extracted again only when it changes.
    public const int RulesVersion = 2;
    // Roughly what the files below come to.
    public const long ApproxBytes = 800L * 1024 * 1024;

    // Taken from the game's own archives and no others.
    private static readonly (string cpk, string dir, string endsWith)[] Rules =
    {
        ("BASE", "FIELD/DATA", ".FBN"),
        ("BASE", "FIELD/KF_EVENT/DATA", ".FBN"),
        ("BASE", "FIELD/KF_EVENT/HIT", ".HTB"),
        ("BASE", "FIELD/HIT", ".HTB"),
        ("BASE", "FIELD/OBJECT_HIT", ".HTB"),
        ("BASE", "FIELD/OBJECT", ".OBL"),
        ("BASE", "FIELD/FTD", null),
        ("BASE", "FIELD/PANEL/ROADMAP", ".DDS"),
        ("BASE", "FIELD/PANEL/ROADMAP", ".BIN"),
        ("EN", "FIELD/FTD", null),
        ("EN", "FIELD/PANEL/ROADMAP", ".TBL"),
        ("EN", "INIT", "MYPTABLE.BIN"),
    };

    /// The rules version, plus the size and time of each archive. When the game patches its archives, the stamp
    /// changes.
    public static string StampOf(string gameDir)
    {
        // A 1000-byte BASE.CPK and no EN.CPK, for example, give
        // "v2|BASE.CPK:1000:<ticks>|EN.CPK:missing".
        var parts = new[] { "BASE", "EN" }
            .Select(c => new FileInfo(Path.Combine(gameDir, "CPK", c + ".CPK")))
            .Select(f => f.Exists ? $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}" : $"{f.Name}:missing");
        return $"v{RulesVersion}|" + string.Join("|", parts);
    }

    /// Whether the folder is a link or junction to another place.
    public static bool IsLink(string dir)
    {
        // Any error while reading the attributes counts as not a link.
        try { return Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint); }
        catch (Exception) { return false; }
    }

    public static bool Ready(string modDir, string gameDir)
    {
        var dir = Path.Combine(modDir, Folder);
        // A linked folder has no stamp check. It only has to hold BASE/FIELD/DATA.
        if (IsLink(dir)) return Directory.Exists(Path.Combine(dir, "BASE", "FIELD", "DATA"));
        var stamp = Path.Combine(dir, StampFile);
        // A missing file, malformed JSON, a missing "stamp" property or a different stamp all give
        // false.
        try { return File.Exists(stamp) && JsonDocument.Parse(File.ReadAllText(stamp)).RootElement.GetProperty("stamp").GetString() == StampOf(gameDir); }
        catch (Exception) { return false; }
    }

    /// Reads the game's archives and writes the wanted files into the folder beside the mod's files. Reading an
    /// archive is slow, so the caller runs this on a thread of its own.
    public static int Extract(string modDir, string gameDir, Action<string> log, Action<string, int>? progress = null, System.Threading.CancellationToken ct = default)
    {
        var dir = Path.Combine(modDir, Folder);
        // A linked folder is never written to or deleted.
        if (IsLink(dir)) throw new InvalidOperationException(dir + " is a link to another folder: it is left as it is.");
        var tmp = dir + ".tmp";
        // A copy left behind by an earlier attempt is deleted first.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true);
        var lib = CriFsLib.Instance.GetKnownDecryptionFunction(KnownDecryptionFunction.P5R);
        var files = 0;
        // Each archive is opened once, though several rules name it.
        foreach (var cpk in Rules.Select(r => r.cpk).Distinct())
        {
            var path = Path.Combine(gameDir, "CPK", cpk + ".CPK");
            // A missing archive throws before the folder is touched. Whatever reached the .tmp
            // copy is deleted on the next attempt.
            if (!File.Exists(path)) throw new FileNotFoundException($"The game's {cpk}.CPK was not found in {Path.Combine(gameDir, "CPK")}. Check the game's files in Steam.");
            log?.Invoke($"Reading the game's {cpk}.CPK ...");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var taken = CpkHelper.GetFilesFromStream(stream).Where(f => Wanted(cpk, f.Directory ?? "", f.FileName ?? "")).ToArray();
            for (var i = 0; i < taken.Length; i++)
            {
                // Cancelling leaves only the .tmp copy. The current folder stays as it was.
                ct.ThrowIfCancellationRequested();
                var file = taken[i];
                // The archive name becomes the top folder, for example BASE\FIELD\DATA\<name>.FBN.
                var rel = Path.Combine(cpk, (file.Directory ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar), file.FileName ?? "");
                var target = Path.Combine(tmp, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var info = file;
                using (var data = CpkHelper.ExtractFile(ref info, stream, lib))
                    File.WriteAllBytes(target, data.Span.ToArray());
                files++;
                // Progress restarts for each archive. For example, file 50 of 200 reports 25.
                // Math.Max keeps an empty list from dividing by zero.
                progress?.Invoke($"Extracting the game data from {cpk}.CPK", (i + 1) * 100 / Math.Max(1, taken.Length));
            }
        }
        // Only the finished copy replaces the folder, all at once.
        File.WriteAllText(Path.Combine(tmp, StampFile), JsonSerializer.Serialize(new { stamp = StampOf(gameDir), count = files }));
        // Between the delete and the move no folder exists, and a failure there leaves only the
        // .tmp copy.
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.Move(tmp, dir);
        return files;
    }

    private static bool Wanted(string cpk, string dir, string name)
    {
        // Directories must match exactly, ignoring case and slashes at either end, so subfolders
        // are never taken. A null ending takes every file in the directory.
        dir = dir.Replace('\\', '/').Trim('/');
        foreach (var r in Rules)
            if (r.cpk == cpk && dir.Equals(r.dir, StringComparison.OrdinalIgnoreCase)
                && (r.endsWith == null || name.EndsWith(r.endsWith, StringComparison.OrdinalIgnoreCase)))
                return true;
        return false;
    }
}
