namespace p5r.accessibility.Native;

/// <summary>
/// The FMV a story cut plays behind its text, played through a CRI player. Which file it is rides
/// the scrMoviePlayProc work's own path (32 bytes at +8), and the frame and source rate are read off
/// the player whose address the work holds at +272.
/// </summary>
internal static class Movie
{
    private const int Players = 5; // a list of five player devices (1920 bytes each)
    private const int PlayerSize = 1920;
    /// <summary>
    /// The first of the five 1,920-byte players; PlayerAt accepts only an address that lands on one
    /// of them.
    /// </summary>
    private static readonly nint FirstPlayer = unchecked((nint)0x142541670);
    private const string MovieTask = "scrMoviePlayProc";
    private static readonly string[] MovieTasks = [MovieTask, BootMovieTask];

    private const int MoviePlaying = 3; // the work's state word while it plays
    private const int MoviePlayer = 272; // the work's CRI player

    private const string BootMovieTask = "MOVIE_DRAW"; // the title PV's
    private const int BootPlayer = 8;
    private const uint OpeningFrames = 2850; // the opening movie's length in frames

    private const int ShownText = 1516;
    private const int ShownTextSize = 252;
    private const int LineNow = 1912;
    private const int Frame = 24;

    private static readonly byte[] _text = new byte[ShownTextSize];
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// The FMV behind the cut on screen: the clip's file name and the player's current frame and
    /// time, or null when no movie can be proven to play. With no scrMoviePlayProc work the title
    /// PV is tried instead.
    /// </summary>
    internal static unsafe (string File, uint Frame, double Seconds)? Now()
    {
        nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(MovieTask));
        if (work == 0) return BootMovie();
        int state = 0;
        byte[] text = new byte[32];
        fixed (byte* p = text)
        if (!Utils.TryReadRaw(work, &state, 4) || state != MoviePlaying || !Utils.TryReadRaw(work + 8, p, 32))
            return null;
        // A path with no NUL in its 32 bytes is taken whole.
        int length = 0; // NUL-terminated, at most 32 bytes
        while (length < 32 && text[length] != 0) length++;
        string path = System.Text.Encoding.ASCII.GetString(text, 0, length);
        int slash = path.LastIndexOf('/'), dot = path.LastIndexOf('.');
        // The path needs a directory and an extension. For "mov/ab12.usm", slash is 3 and dot is
        // 8, which gives "AB12".
        if (slash < 0 || dot <= slash) return null;
        nint player = PlayerAt(work + MoviePlayer);
        uint frame = 0, fps = 0;
        if (player == 0 || !Utils.TryReadRaw(player + Frame, &frame, 4) || !Utils.TryReadRaw(player + 48, &fps, 4)
            || frame == uint.MaxValue || fps is < 1000 or > 240_000)
            return null;
        return (path[(slash + 1)..dot].ToUpperInvariant(), frame, frame * 1000.0 / fps);
    }

    /// <summary>
    /// The opening movie under the title PV: the MOVIE_DRAW work's player, its current frame and
    /// source rate (+24/+48), and the length it holds (+60), which must be the opening's own, with
    /// the frame inside it and a sane source rate.
    /// </summary>
    private static unsafe (string File, uint Frame, double Seconds)? BootMovie()
    {
        nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(BootMovieTask));
        if (work == 0) return null;
        nint player = PlayerAt(work + BootPlayer);
        uint frame = 0, fps = 0, length = 0;
        if (player == 0 || !Utils.TryReadRaw(player + Frame, &frame, 4) || !Utils.TryReadRaw(player + 48, &fps, 4)
            || !Utils.TryReadRaw(player + 60, &length, 4))
            return null;
        // Only a player holding exactly the opening's 2850 frames, with the frame below that,
        // counts as the opening.
        if (length != OpeningFrames || frame >= length || fps is < 1000 or > 240_000) return null;
        return ("OPENING", frame, frame * 1000.0 / fps);
    }

    /// <summary>
    /// The subtitle the playing movie shows now: the player's shown text (252 bytes at +1516, UTF-8),
    /// while its current line (+1912) is not negative. Null when no movie plays, no line is up, or
    /// the bytes are not whole UTF-8.
    /// </summary>
    internal static unsafe string? Subtitle()
    {
        foreach (var task in MovieTasks)
        {
            nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(task));
            nint player = work == 0 ? 0 : PlayerAt(work + (task == MovieTask ? MoviePlayer : BootPlayer));
            int line = -1;
            if (player == 0 || !Utils.TryReadRaw(player + LineNow, &line, 4) || line < 0) continue;
            lock (_text)
            {
                fixed (byte* p = _text)
                    if (!Utils.TryReadRaw(player + ShownText, p, ShownTextSize)) return null;
                int length = Array.IndexOf(_text, (byte)0);
                try { return length == 0 ? null : Utf8.GetString(_text, 0, length < 0 ? ShownTextSize : length); }
                catch (ArgumentException) { return null; }
            }
        }
        return null;
    }

    /// <summary>The CRI player whose ADDRESS sits at <paramref name="at"/>, or 0 when what is there
    /// is not one of the five: the list lives in the game's own image, so the pointer is checked
    /// against the device list's bounds and its 1,920-byte stride before a field is read off it.</summary>
    private static unsafe nint PlayerAt(nint at)
    {
        nint player = 0;
        if (!Utils.TryReadRaw(at, &player, 8)) return 0;
        long delta = player - FirstPlayer;
        // Accepted offsets are 0, 1920, 3840, 5760 and 7680. An offset of 1000 falls between
        // players, and 9600 is past the last.
        return delta is >= 0 and < Players * PlayerSize && delta % PlayerSize == 0 ? player : 0;
    }
}
